# make test: build and run the tests; make -f PATH/Makefile run: start the
# program in the current folder (the one holding the .srec files)
ROOT := $(abspath $(dir $(lastword $(MAKEFILE_LIST))))
SRC = $(ROOT)/src/RogueToolbox/RogueFirmwareUpdater
export LD_LIBRARY_PATH := $(ROOT)/stubs
export ROGUE_PRINTERS ?= $(ROOT)/stubs/printers

build:
	gcc -shared -fPIC -o $(ROOT)/stubs/libwinspool.Drv.so $(ROOT)/stubs/winspool.c
	xbuild /nologo /verbosity:minimal $(SRC)/RogueFirmwareUpdater.sln

# a CUPS queue for each sample printer; the queue's URI is never used
queues:
	pgrep -x cupsd >/dev/null || cupsd
	for p in $(ROOT)/stubs/printers/*/; do lpadmin -p $$(basename $$p) -E -v file:///dev/null || exit 1; done

test: build queues
	cd $(ROOT) && xvfb-run -a nunit-console -nologo $(SRC)/RogueFirmwareUpdater.Tests/bin/Debug/RogueFirmwareUpdater.Tests.dll

run: build queues
	mono $(SRC)/RogueFirmwareUpdater/bin/Debug/RogueFirmwareUpdater.exe

.PHONY: build queues test run

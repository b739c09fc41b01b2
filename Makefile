# `make test` builds the stand-ins in stubs/, the library, its tests and the example, and runs the tests.
STUBS = stubs/libwinusbstub.so stubs/libmodemlines.so
REGISTRY = $(CURDIR)/tests/bin/registry

all: $(STUBS)
	dotnet build tests
	dotnet build example

stubs/lib%.so: stubs/%.c
	gcc -shared -fPIC -Wall -o $@ $< -ldl

stubs/libwinusbstub.so: stubs/winusb.c
	gcc -shared -fPIC -Wall -o $@ $<

test: all
	rm -rf $(REGISTRY)
	MONO_REGISTRY_PATH=$(REGISTRY) LD_PRELOAD=$(CURDIR)/stubs/libmodemlines.so dotnet test tests --no-build --blame-hang-timeout 2min --blame-hang-dump-type none

.PHONY: all test

# Builds the native stand-ins, the control, the example host and the tests; `make test` runs the tests under mono.
XUNIT = $(shell ls -d $${NUGET_PACKAGES:-$$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48 2>/dev/null)

.PHONY: all native build test host clean

all: build

native:
	$(MAKE) -C stubs/native

build: native
	dotnet build CaltaLio.slnx -c Release -nologo -v q

test: build
	bash tests/run.sh

clean:
	$(MAKE) -C stubs/native clean
	rm -rf */bin */obj */*/bin */*/obj

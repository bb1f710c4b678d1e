# make test: builds both parts, the stand-ins in stubs/ and the tests, then runs all the tests.
# make run: starts the service stand-in, then the program (it ends at its licence check).
BIN = IxtaVio/bin/Debug/net48
TESTBIN = tests/bin/Debug/net48
SERVICE = $(CURDIR)/stubs/Service/bin/Debug/net48/Service.exe
RUNDIR = stubs/run

build:
	dotnet build tests
	for dir in $(BIN) $(TESTBIN); do \
		gcc -shared -fPIC -o $$dir/scckbd.dll stubs/scckbd.c && \
		gcc -shared -fPIC -o $$dir/user32.dll stubs/user32.c || exit 1; \
	done

test: build
	dotnet test tests --no-build

run: build
	mkdir -p $(RUNDIR)
	(sleep 2; cd $(BIN) && mono IxtaVio.exe) & \
	cd $(RUNDIR) && MONO_REGISTRY_PATH=$$PWD/registry mono $(SERVICE)

.PHONY: build test run

#!/usr/bin/env bash
# Builds the solution and runs every test: RALRAREX's (net48) under Mono with xunit's console
# runner, copied beside the test assembly so that the entry assembly's folder is the test folder
# and run in that one application domain with the tests' App.config and compilation context as its
# own (RazorLight compiles templates against the entry assembly's references; the .NET Framework
# reference assemblies come from their NuGet package), then the net10.0 tests with dotnet test.
set -e
cd "$(dirname "$0")/.."
/usr/bin/python3 stubs/make_times_font.py
dotnet build Security.sln
out=tests/RALRAREX.Tests/bin/Debug/net48
cp ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/* "$out"/
cp "$out"/RALRAREX.Tests.dll.config "$out"/xunit.console.exe.config
cp "$out"/RALRAREX.Tests.deps.json "$out"/xunit.console.deps.json
ref=~/.nuget/packages/microsoft.netframework.referenceassemblies.net48/1.0.3/build/.NETFramework/v4.8
mkdir -p "$out"/refasm && cp "$ref"/*.dll "$ref"/Facades/*.dll "$out"/refasm/
(cd "$out" && DOTNET_REFERENCE_ASSEMBLIES_PATH="$PWD/refasm" MONO_IOMAP=all mono xunit.console.exe RALRAREX.Tests.dll -noshadow -noappdomain)
dotnet test tests/Security.Tests --no-build

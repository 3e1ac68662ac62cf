#!/usr/bin/env bash
# Builds the helper and the converter stand-in, then runs the helper as an installer would,
# under a pseudo-terminal (it pads its lines to Console.WindowWidth), and checks each job.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -nologo -v q "$root/src/Application/Selrenix/VFInstallHelper/VFInstallHelper.csproj" >/dev/null || exit 1
dotnet build -nologo -v q "$root/stubs/VFRegistryToXml2Converter/VFRegistryToXml2Converter.csproj" >/dev/null || exit 1
helper=$root/src/Application/Selrenix/VFInstallHelper/bin/Debug/net48/VFInstallHelper.exe
converter=$root/stubs/VFRegistryToXml2Converter/bin/Debug/net48/VFRegistryToXml2Converter.exe
data='/usr/share/TelbeRen\ValiFrame'
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
passed=0
failed=0

check() # name, then the command that must succeed
{
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}

# runs the helper with the given arguments; the key that Wait() waits for comes after $delay seconds
shopt -s lastpipe
run()
{
    (sleep "${delay:-0}"; printf x) | { script -qec "stty cols 100; mono '$helper' $*" /dev/null > "$work/out"; status=$?; ended=$SECONDS; }
}

# a fresh install folder from stubs/ and no .vset for the given -app name
install_folder()
{
    rm -rf "$work/$1" "$data/Settings\\$1.vset"
    mkdir -p "$work/$1"
    cp "$root"/stubs/*.exe.config "$converter" "$work/$1/"
}

registry()
{
    csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\TelbeRen\ValiFrame\"); $1" >/dev/null
}

# usage, and Wait() holding the console until a key comes
start=$SECONDS
delay=2 run -app HDMI
check "usage exits 0" test "$status" = 0
check "usage names -app" grep -q "Specify application name with parameter -app" "$work/out"
check "usage names -ip" grep -q "Specify install path with parameter -ip" "$work/out"
check "Wait() prompts after the usage" grep -Pzq "Specify install path.*\r?\nPress any key" "$work/out"
check "Wait() holds until a key is pressed" test $((ended - start)) -ge 2

# any other error: printed, exit -1
run -app HDMI -ip "$work/missing"
check "a missing install folder exits -1" test "$status" = 255
check "a missing install folder prints the error" grep -q "DirectoryNotFoundException" "$work/out"

# install run: the converter writes the .vset from the key; install.log starts at the permission step
install_folder TestInstall
registry "k.SetValue(\"TestStation\", \"Lab $$\"); k.SetValue(\"TestPort\", $$);"
run -app TestInstall -ip "$work/TestInstall"
registry 'k.DeleteValue("TestStation"); k.DeleteValue("TestPort");'
vset="$data/Settings\\TestInstall.vset"
check "the .vset holds the first value" grep -q "Name=\"TestStation\".*>Lab $$<" "$vset"
check "the .vset holds the second value" grep -q "Name=\"TestPort\".*>$$<" "$vset"
check "install.log starts at the permission step" test "$(head -n 1 "$work/TestInstall/install.log")" = "Adjusting security permissions for data folder"

# a .vset that is already there is left as it was
install_folder TestKeep
echo "kept $$" > "$data/Settings\\TestKeep.vset"
run -app TestKeep -ip "$work/TestKeep"
check "an existing .vset is left alone" test "$(cat "$data/Settings\\TestKeep.vset")" = "kept $$"
rm -f "$data/Settings\\TestKeep.vset" "$vset"

# config step, called through reflection: Main reaches it only after the Windows-only permission step
install_folder TestConfig
csharp -e "System.Reflection.Assembly.LoadFrom(\"$helper\").GetType(\"VFInstallHelper.Program\")
    .GetMethod(\"ModifyAppConfigFiles\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
    .Invoke(null, new object[] { \"/settings/TestConfig.vset\", \"$work/TestConfig\" });" >/dev/null
for config in ValiFrame.exe.config StationConfigurator.exe.config
do
    check "$config: ConfigMode is Xml" grep -q '<add key="ConfigMode" value="Xml" />' "$work/TestConfig/$config"
    check "$config: ConfigFilePath is the .vset" grep -q '<add key="ConfigFilePath" value="/settings/TestConfig.vset" />' "$work/TestConfig/$config"
done

echo "$passed passed, $failed failed"
test "$failed" = 0

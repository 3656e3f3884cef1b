# Sourced before a run here: the Windows programs that Setup.exe and BHotel.exe call are the stand-ins
# in this folder.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export PATH="$stubs:$PATH"     # cmd.exe, powershell.exe, netsh and winget.exe are found first
export MONO_IOMAP=all          # Mono maps the code's backslash paths to the real files
export ProgramFiles="$stubs"   # FindBrowser finds Microsoft\Edge\Application\msedge.exe here
export BHOTEL_NO_SHORTCUT=1    # shortcuts need COM (WScript.Shell), which Mono lacks

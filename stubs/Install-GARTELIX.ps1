# GARTELIX install script. Its real content drives the Windows web server, PHP and database host,
# which is not part of this repository; on this machine stubs/powershell.exe carries out its
# install (-InstallDir, -HttpPort, -HttpsPort, -NoAutoStart) and -Uninstall actions.

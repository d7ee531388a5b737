# Puts a downloaded version into the application folder: everything under ApplicationFilesPath is
# copied into CapegoApplicationFolderPath, overwriting. A failed copy writes to the error stream.
param(
    [Parameter(Mandatory = $true)][string]$ApplicationFilesPath,
    [Parameter(Mandatory = $true)][string]$CapegoApplicationFolderPath
)

Copy-Item -Path (Join-Path $ApplicationFilesPath '*') -Destination $CapegoApplicationFolderPath -Recurse -Force

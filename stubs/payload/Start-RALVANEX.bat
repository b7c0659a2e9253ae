@rem Stand-in for the release's start script: it starts the launcher with this folder's profile.
@start "" "%~dp0Cranberry.Launcher.exe" --profile "%~dp0launcher.json"

// STAND-IN, not the product: a small stand-in for the Brarivo Studios launcher API, sign-in service and
// download host, none of which can be had here. It serves what the launcher's LauncherApiClient and AuthSession
// call, computed from real files in a data folder; manifests are generated from the files and signed with this
// stand-in's own ECDSA key (signing-key.pem; its public key is in stubs/launcher.config.json). Nothing is canned,
// and an account owns nothing until a test's own call grants it a game.
//
//   dotnet run --project stubs/BrarivoStandIn -- --port 5080 --data stubs/data [--token-lifetime 3600] [--device-lifetime 600] [--key file.pem]
//
// Data folder:
//   status.json                               {"maintenance":false,"message":null,"minimumLauncherVersion":"1.0.0"}
//   games/{game}/game.json                    optional: {"released":false} answers not_released
//   games/{game}/{channel}/{version}/release.json   {"name","executable","launchArguments","prerequisites","minimumLauncherVersion"}
//   games/{game}/{channel}/{version}/files/** the release's files
//   launcher/{channel}/{version}.zip          launcher packages
//
// Endpoints (all on 127.0.0.1):
//   GET  /launcher/v1/status                                      service status
//   GET  /launcher/v1/account                                     bearer: the account and the games it owns
//   GET  /launcher/v1/games/{game}/channels/{channel}/release     bearer + owned: newest release; 404 {"error":"not_released"}; 404 for an empty channel
//   GET  /launcher/v1/games/{game}/releases/{releaseId}/manifest  bearer + owned: the signed manifest
//   GET  /launcher/v1/games/{game}/releases/{releaseId}/files/{path}  bearer + owned: a file, with Range support
//   GET  /launcher/v1/launcher/{channel}/latest                   newest launcher package (version, url, size, sha256); 404 when none
//   GET  /launcher/v1/launcher/{channel}/{version}/package.zip    the package
//   GET  /launcher/authorize?...&state=…[&login=name]             the sign-in page: redirects to brarivo://auth?code=…&state=…
//   POST /auth/token          {grant_type: authorization_code (PKCE checked) | refresh_token | device_code}
//   POST /auth/device         device authorization; GET/POST /auth/device/verify is the page that approves or denies it
//   POST /auth/logout         {refresh_token}
//   POST /auth/game-handoff   bearer: a one-use code for the game
//   GET  /store/{game}        the store page (no purchases here)
//   POST /test/grant?account=…&game=…   a test's own call: the account now owns the game
using Brarivo.StandIn;

await StandInServer.Create(args).RunAsync();

// Stand-in for the cloud services the connectors call (see the README): one small web server
// on this machine. Each service's endpoints are in a file of their own.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
Dropbox.Map(app);
Google.Map(app);
Live.Map(app);
GoogleDrive.Map(app);
app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:8680");

// Stands in for the game's online services: one ASP.NET Core program on 127.0.0.1 (start it with
// --urls http://127.0.0.1:PORT), its state in memory. Each service maps its own endpoints here.
using QuasaVik.Backend.Online;
using QuasaVik.Backend.Updates;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<ReleaseStore>();
builder.Services.AddOnlineServices();

var app = builder.Build();
app.MapUpdateApi();
app.MapOnlineApi();
app.Run();

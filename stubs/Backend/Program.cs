// Stand-in for the product's API servers (account, VPN, billing and vault), which can't be reached from
// here: an in-memory server on 127.0.0.1 answering the endpoints the program calls. Start it with
// `dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080`.
using Backend;

var builder = WebApplication.CreateBuilder(args);
// Only the port of --urls is taken: the stand-in listens on 127.0.0.1 alone.
builder.WebHost.UseUrls("http://127.0.0.1:" + new Uri(builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Port);
var app = builder.Build();

app.MapAccountEndpoints();
app.MapVaultEndpoints();

app.Run();

using TelriRex.Integration.AspNetCore;
using TelriRex.Integration.Example;

// The host's part: the application's own user store, the library registered over it, and its routes mapped.
var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<ExampleUserStore>();
builder.Services.AddTelriRex(builder.Configuration)
    .WithUserStore<ExampleUserStore>(users => users.AllowActorsWith("accounts.manage").SuggestFromEmail("login"))
    .WithSignIn<ExampleUserStore, ExampleTicket>((store, identity, cancellationToken) =>
        store.SignInAsync(identity, cancellationToken));

var app = builder.Build();

// The page at the configured CallbackUrl, wwwroot/signed-in.html.
app.UseStaticFiles();
app.MapTelriRex();

app.Run();

using System.Globalization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.JSInterop;
using TokensUsage.Web;
using TokensUsage.Web.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// The API is served by the Probe on the dashboard's own origin.
builder.Services.AddScoped(_ => new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) });
builder.Services.AddLocalization();
builder.Services.AddScoped<UsageFormat>();
builder.Services.AddScoped<UsageLabels>();
builder.Services.AddScoped<UsageApiClient>();
builder.Services.AddScoped<DataSourceState>();
builder.Services.AddScoped<BudgetAlertState>();
builder.Services.AddScoped<PricingInfo>();

var host = builder.Build();

// The stored culture (pt-BR when none) applies before any text is rendered.
var culture = new CultureInfo(await AppCultures.GetStoredAsync(host.Services.GetRequiredService<IJSRuntime>()));
CultureInfo.DefaultThreadCurrentCulture = culture;
CultureInfo.DefaultThreadCurrentUICulture = culture;
CultureInfo.CurrentCulture = culture;
CultureInfo.CurrentUICulture = culture;

await host.RunAsync();

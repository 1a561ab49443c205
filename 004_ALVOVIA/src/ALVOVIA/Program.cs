/*
 * Starts the local backend: the portal's and the signing pipeline's services, the MVC routes and
 * the progress hub, on the address in "Urls" (http://localhost:5000 by default, the launcher's
 * WebPort).
 */
using ALVOVIA;
using ALVOVIA.Hubs;
using Application;
using Microsoft.Extensions.WebEncoders;
using System.Text.Encodings.Web;
using System.Text.Unicode;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddAppServices(builder.Configuration);
builder.Services.AddApplicationServices(builder.Configuration);
// Vietnamese text is written as it is rather than as character references.
builder.Services.Configure<WebEncoderOptions>(o => o.TextEncoderSettings = new TextEncoderSettings(UnicodeRanges.All));

var app = builder.Build();
app.UseStaticFiles();
app.UseRouting();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.MapHub<ProgressHub>("/progressHub");
app.Run();

public partial class Program
{
}

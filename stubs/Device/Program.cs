// Stand-in: the phone program. Boots MainApplication, launches MainActivity, then relays the user's lines.
using System.Globalization;
using Android.Webkit;
using Microsoft.Maui.Devices.Sensors;
using StandIn;
using Welberio.SuperApp.Maui.Platforms.Android;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage : Device DEVICE.json [STOCKAGE]");
    return 2;
}
var phone = Phone.Load(File.ReadAllText(args[0]), args.Length > 1 ? args[1] : null);
Console.WriteLine($"Téléphone prêt (stockage : {phone.Storage}).");
var activity = Phone.Launch<MainApplication, MainActivity>();
var page = (WebView)activity.ContentView!;

string? line;
while ((line = Console.ReadLine()) is not null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "js":
            var result = await page.RunPageScriptAsync(line.Trim()[2..]);
            Console.WriteLine("= " + (result ?? "undefined"));
            break;
        case "geo" when words.Length == 4 && words[1] == "fix":
            Geolocation.Default.Fix(new Fix(double.Parse(words[3], CultureInfo.InvariantCulture), double.Parse(words[2], CultureInfo.InvariantCulture)));
            break;
        case "webperm":
            _ = page.RequestMediaAsync(words.Skip(1).Select(w => w switch
            {
                "camera" => PermissionRequest.ResourceVideoCapture,
                "micro" => PermissionRequest.ResourceAudioCapture,
                _ => w,
            }).ToArray());
            break;
        case "file":
            _ = page.TapFileInputAsync();
            break;
        default:
            phone.Answer(line.Trim());
            break;
    }
}
await Phone.SettleAsync();
return 0;

// Stand-in: the phone itself (state, storage, main thread, the user's answers). Not part of Android.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace StandIn;

public sealed record Fix(double Latitude, double Longitude, double? Accuracy = null, double? Speed = null)
{
    public DateTimeOffset Time { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class Cell
{
    public string Type { get; set; } = "LTE";
    public bool Registered { get; set; }
    public int? Ci { get; set; }
    public int? Tac { get; set; }
    public int? Pci { get; set; }
    public int? Earfcn { get; set; }
    public int[] Bands { get; set; } = [];
    public int? Dbm { get; set; }
    public int? Rsrp { get; set; }
    public int? Rsrq { get; set; }
    public int? Rssnr { get; set; }
    public int? Cqi { get; set; }
    public int? TimingAdvance { get; set; }
    public int Level { get; set; }
}

public sealed class Phone
{
    static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    static readonly BlockingCollection<Action> _queue = new();
    static readonly Thread _main = new(Loop) { IsBackground = true, Name = "main" };
    internal static XNamespace A => "http://schemas.android.com/apk/res/android";

    public static Phone Current { get; private set; } = new();

    // État du téléphone, lu depuis device.json.
    public int ApiLevel { get; set; } = 34;
    public Fix? Position { get; set; }
    public Fix? LastKnown { get; set; }
    public bool LocationEnabled { get; set; } = true;
    public List<Cell> Cells { get; set; } = [];
    public string Operator { get; set; } = "";
    public string MccMnc { get; set; } = "";
    public string SimState { get; set; } = "Ready";
    public bool Roaming { get; set; }
    public bool Metered { get; set; } = true;
    public double BatteryLevel { get; set; } = 1;
    public string BatteryState { get; set; } = "Discharging";
    public bool BatteryExempt { get; set; }
    public HashSet<string> Granted { get; set; } = [];

    // Ce qui se passe pendant la session.
    public string Storage { get; private set; } = "";
    public Dictionary<string, int> Refusals { get; } = [];
    public List<string> Prompts { get; } = [];
    public List<Intent> StartedActivities { get; } = [];
    public Dictionary<Type, Service> Services { get; } = [];
    public Dictionary<int, Notification> Notifications { get; } = [];
    public List<string> Logcat { get; } = [];
    public Dictionary<string, string> ContentFiles { get; } = [];
    public Application? App { get; private set; }
    Channel<string> _answers = Channel.CreateUnbounded<string>();
    Dictionary<string, string> _prefs = [];
    int _startId;

    static Phone() => _main.Start();

    /// <summary>Loads a phone from device.json text (null: an empty phone) with its storage folder.</summary>
    public static Phone Load(string? json, string? storage = null)
    {
        foreach (var service in Current.Services.Values.ToArray())
            Run(() => { Current.StopService(service); return 0; });
        var phone = json is null ? new Phone() : JsonSerializer.Deserialize<Phone>(json, _json)!;
        phone.Storage = Directory.CreateDirectory(storage ?? Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid())).FullName;
        phone.LastKnown ??= phone.Position;
        if (File.Exists(phone.PrefsFile))
            phone._prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(phone.PrefsFile))!;
        if (File.Exists(phone.PermissionsFile))
        {
            var saved = JsonSerializer.Deserialize<SavedPermissions>(File.ReadAllText(phone.PermissionsFile))!;
            phone.Granted.UnionWith(saved.Granted);
            foreach (var (permission, count) in saved.Refusals) phone.Refusals[permission] = count;
        }
        Current = phone;
        Microsoft.Maui.IPlatformApplication.Current = null;
        Microsoft.Maui.ApplicationModel.Platform.CurrentActivity = null;
        Microsoft.Maui.Devices.Sensors.Geolocation.Default.Reset();
        return phone;
    }

    /// <summary>Boots the application once, then launches its activity as the launcher does.</summary>
    public static TActivity Launch<TApplication, TActivity>() where TApplication : Application where TActivity : Activity, new()
    {
        var phone = Current;
        return Run(() =>
        {
            if (phone.App is null)
            {
                phone.App = (Application)Activator.CreateInstance(typeof(TApplication), IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
                Application.Context = phone.App;
                phone.App.OnCreate();
            }
            var activity = new TActivity();
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity = activity;
            // Only OnCreate runs; an Android launch goes on with OnStart and OnResume.
            activity.OnCreate(null);
            return activity;
        });
    }

    public string PackageName => Manifest.Root!.Attribute("package")!.Value;
    public string DataDir => Directory.CreateDirectory(Path.Combine(Storage, "files")).FullName;
    public string CacheDir => Directory.CreateDirectory(Path.Combine(Storage, "cache")).FullName;
    string PrefsFile => Path.Combine(Storage, "shared_prefs.json");
    string PermissionsFile => Path.Combine(Storage, "permissions.json");
    sealed record SavedPermissions(HashSet<string> Granted, Dictionary<string, int> Refusals);
    public void SavePermissions() => File.WriteAllText(PermissionsFile, JsonSerializer.Serialize(new SavedPermissions(Granted, Refusals)));

    public static XDocument Manifest { get; } = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
    public static string? ManifestValue(string element, string attribute)
        => Manifest.Descendants(element).Select(e => (string?)e.Attribute(A + attribute)).FirstOrDefault();
    public static bool Declares(string permission)
        => Manifest.Descendants("uses-permission").Any(e => (string?)e.Attribute(A + "name") == permission);
    public static XDocument Resource(string reference)
        => XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", reference.TrimStart('@') + ".xml"));

    public bool TryGetPreference(string key, out string? value) { lock (_prefs) return _prefs.TryGetValue(key, out value); }
    public void SetPreference(string key, string value)
    {
        lock (_prefs)
        {
            _prefs[key] = value;
            File.WriteAllText(PrefsFile, JsonSerializer.Serialize(_prefs));
        }
    }

    // La main de l'utilisateur : chaque question affichée prend la réponse suivante.
    public void Answer(params string[] answers)
    {
        foreach (var answer in answers) _answers.Writer.TryWrite(answer);
    }
    public async Task<string> PromptAsync(string title, string? message, params string[] choices)
    {
        lock (Prompts) Prompts.Add($"{title} > {string.Join(" | ", choices)}");
        Console.WriteLine($"\n=== {title} ===\n{(message is null ? "" : message + "\n")}> {string.Join(" | ", choices)}");
        var answer = await _answers.Reader.ReadAsync();
        Console.WriteLine($"< {answer}");
        return answer;
    }

    public static void Print(string line) => Console.WriteLine(line);

    // Le thread principal : une boucle de messages avec son SynchronizationContext.
    public static bool IsMainThread => Thread.CurrentThread == _main;
    public static void Post(Action action) => _queue.Add(action);
    public static void RunOnMain(Action action) { if (IsMainThread) action(); else Post(action); }
    public static T Run<T>(Func<T> func) => Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(func).GetAwaiter().GetResult();

    /// <summary>Waits until the main thread has nothing left to do.</summary>
    public static async Task SettleAsync()
    {
        do
        {
            var done = new TaskCompletionSource();
            Post(done.SetResult);
            await done.Task;
            await Task.Delay(20);
        } while (_queue.Count > 0);
    }

    static void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new Looper());
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // A failing action is printed and the loop goes on, whereas on Android an uncaught
            // exception on the main thread ends the app's process.
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("E/AndroidRuntime: " + ex); }
        }
    }

    sealed class Looper : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => Phone.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => Run(() => { d(state); return 0; });
    }

    // Services : créés une fois, OnStartCommand sur le thread principal.
    public ComponentName? StartService(Intent intent)
    {
        // No manifest check is made; Android's startService gives null for a service it cannot
        // find.
        var type = intent.ComponentType ?? throw new ArgumentException("Intent de service sans composant.");
        Post(() =>
        {
            if (!Services.TryGetValue(type, out var service))
            {
                Services[type] = service = (Service)Activator.CreateInstance(type)!;
                service.OnCreate();
            }
            service.OnStartCommand(intent, 0, ++_startId);
        });
        return new ComponentName(PackageName, type.FullName!);
    }

    public void StopService(Service service)
    {
        if (Services.Remove(service.GetType()))
            service.OnDestroy();
    }

    /// <summary>
    /// Unlike Android, the intent is only recorded and printed; no activity is created or started.
    /// </summary>
    public void StartActivity(Intent intent)
    {
        lock (StartedActivities) StartedActivities.Add(intent);
        Print($"[Écran] {intent.Action} {intent.Data}");
    }

    // Sélecteur de fichier : un chemin, l'appareil photo ou l'annulation.
    public async Task ChooseAsync(Activity activity, Intent chooser, int requestCode)
    {
        var camera = (chooser.Extras.GetValueOrDefault(Intent.ExtraInitialIntents) as Android.OS.IParcelable[])?
            .OfType<Intent>().FirstOrDefault(i => i.Action == Android.Provider.MediaStore.ActionImageCapture);
        string[] choices = camera is null ? ["CHEMIN d'un fichier", "Annuler"] : ["CHEMIN d'un fichier", "Appareil photo", "Annuler"];
        var answer = await PromptAsync("Choisir une photo", null, choices);
        Intent? data = null;
        var result = Result.Canceled;
        if (camera is not null && answer == "Appareil photo"
            && ContentFiles.TryGetValue(camera.Extras[Android.Provider.MediaStore.ExtraOutput]!.ToString()!, out var photo))
        {
            // The camera choice writes a fixed four-byte file to the path behind the output URI
            // instead of a real photo.
            File.WriteAllBytes(photo, [0xFF, 0xD8, 0xFF, 0xD9]);
            result = Result.Ok;
        }
        else if (File.Exists(answer))
        {
            data = new Intent().SetData(Android.Net.Uri.Parse(new Uri(Path.GetFullPath(answer)).AbsoluteUri));
            result = Result.Ok;
        }
        Post(() => activity.OnActivityResult(requestCode, result, data));
    }
}

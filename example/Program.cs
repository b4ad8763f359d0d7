// Example host program: adds RalteVex.Recordings to a .NET Generic Host, as a device's host program does,
// and calls the library's public members from commands read on standard input, one a line (see README.md).
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RalteVex.Recordings.Models;
using RalteVex.Recordings.Services;
using RalteVex.Recordings.Setup;

// Builds a Generic Host with the recordings services bound to the options section, then resolves
// the recording manager and the clip service. Their StatusChanged and ClipFinished events are
// printed as STATUS and CLIP lines. After the host starts, each input line is split into words and
// the first word picks one library call. String results are printed as they are, and any other
// result is printed as JSON. When input ends or a quit line arrives, the host is stopped.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddRecordings(builder.Configuration.GetSection(RecordingsOptions.SectionName));
using var host = builder.Build();
var recordings = host.Services.GetRequiredService<IRecordingManager>();
var clips = host.Services.GetRequiredService<IEventClipService>();
// The handlers are attached before StartAsync, so events raised while the host starts are printed
// too.
recordings.StatusChanged += (_, e) =>
    Console.WriteLine($"STATUS {e.Status.CameraId}: {e.PreviousState} -> {e.Status.State} {e.Status.Error}");
clips.ClipFinished += (_, e) =>
    Console.WriteLine($"CLIP {e.Result.Job.Request.CameraId}/{e.Result.Job.Request.EventId}: {e.Result.Outcome} {e.Result.FilePath} {e.Result.Error}");
await host.StartAsync();

// Enums print as their names. Relaxed escaping leaves non-ASCII text and characters such as < and
// > unescaped in the console output.
var json = new JsonSerializerOptions
{
    WriteIndented = true,
    Converters = { new JsonStringEnumConverter() },
    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
};
// Gives the time that many minutes before now, so "10" gives ten minutes ago. Text that is not a
// number throws a FormatException, which the loop prints as an ERROR line.
var ago = (string minutes) => DateTimeOffset.Now.AddMinutes(-double.Parse(minutes));
// Stops at the end of input, where ReadLine gives null, or at a line that is "quit" after
// trimming.
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        // A blank line has no words, so it maps to null. A missing argument makes words[1] throw,
        // and the catch below reports that. For export, the start and the duration each call ago
        // separately, so "export cam 10 f" asks for about ten minutes ending now.
        object? result = words.FirstOrDefault() switch
        {
            null => null,
            "status" => recordings.GetStatus(),
            "enable" or "disable" => Done(() => recordings.SetEnabled(words[0] == "enable")),
            "limit" => Done(() => recordings.SetMaxDiskUsagePercent(int.Parse(words[1]))),
            "usb" => Done(() => recordings.SetUsbStorage(words[1] == "on")),
            "reload" => Done(() => recordings.Configure(
                builder.Configuration.GetSection("Recordings:Cameras").Get<List<RecordingCameraDefinition>>() ?? [])),
            "clip" => clips.Enqueue(new ClipRequest
                { CameraId = words[1], EventId = words[2], EventTime = DateTimeOffset.Now, Label = words.ElementAtOrDefault(3) }),
            "pending" => clips.PendingJobs,
            "spans" => await clips.ListRecordedAsync(words[1], ago(words[2]), DateTimeOffset.Now),
            "export" => await clips.ExportAsync(words[1], ago(words[2]), DateTimeOffset.Now - ago(words[2]), words[3]),
            "packages" => clips.ListPackages(),
            "clips" => clips.ListClips(words[1]),
            "path" => clips.GetClipPath(words[1]),
            _ => "commands: status, enable, disable, limit <percent>, usb on|off, reload, clip <camera> <eventId> [label], " +
                 "pending, spans <camera> <minutes>, export <camera> <minutes> <file>, packages, clips <package>, path <relative>, quit",
        };
        // This skips blank lines, so they print nothing.
        if (words.Length > 0)
        {
            // A null result from a command prints as the JSON text null.
            Console.WriteLine(result as string ?? JsonSerializer.Serialize(result, json));
        }
    }
    catch (Exception exception)
    {
        // A failed command prints one line, and the loop reads the next command.
        Console.WriteLine($"ERROR {exception.Message}");
    }
}

await host.StopAsync();

// Wraps calls that return nothing so that each switch arm yields a value. It returns "ok" only
// when the action did not throw.
static string Done(Action action)
{
    action();
    return "ok";
}

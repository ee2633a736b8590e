// Stand-in for the exam server's sign-in module ("exam-login"): one control per shell service, so
// each can be tried from the shell; "Go to the exam" fetches the exam module and swaps to it.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Briraria.Host.Contracts;

namespace ExamLogin;

[ModuleExport("exam-login")]
public sealed class ExamLoginModule : ILoginModule
{
    private const string Session = "session-1";
    private const string FileName = "answers.sealed";

    public Task RunAsync(IShellHost host, byte[] bootstrapOpaque, CancellationToken cancellationToken)
    {
        // The shell wipes the bootstrap once this returns, so it is read first.
        if (!HandoffWire.TryOpen(bootstrapOpaque, out _, out var json, out _))
            throw new InvalidOperationException(StudentFault.BootstrapEmpty);
        using var document = JsonDocument.Parse(json);
        var baseUrl = document.RootElement.GetProperty("baseUrl").GetString()!;
        var token = document.RootElement.GetProperty("token").GetString()!;
        var pin = document.RootElement.GetProperty("certSha256").GetString();

        host.SetExamSession(Session);
        host.SetStatus("Sign-in module loaded.");
        var buttons = new WrapPanel();
        void Add(string text, Func<Task> action)
        {
            var button = new Button { Content = text, Margin = new Avalonia.Thickness(0, 0, 8, 8) };
            button.Click += async (_, _) =>
            {
                try { await action(); }
                catch (Exception ex) { host.SetStatus(ex.Message); }
            };
            buttons.Children.Add(button);
        }

        var level = new Slider { Minimum = 0, Maximum = 100, Value = host.SpeakerLevel, Width = 240 };
        level.ValueChanged += (_, e) => host.SetSpeakerLevel((int)e.NewValue);

        Add("Status", () => { host.SetStatus("Status set by the sign-in module."); return Task.CompletedTask; });
        Add("Lock exam", () => { host.SetExamLock(ExamSessionPreset.Shield(ExamSessionControl.DeniedVpn)); return Task.CompletedTask; });
        Add("Unlock", () => { host.SetExamLock(ExamSessionControl.None); return Task.CompletedTask; });
        Add("Login sound", () => { host.ShowLoginSound(); return Task.CompletedTask; });
        Add("Speaker window", () => { host.OpenSpeakerFull(); return Task.CompletedTask; });
        Add("Font check", () => { host.ShowLoginFontCheck(); return Task.CompletedTask; });
        Add("Save sealed file", async () =>
            host.SetStatus("Saved: " + await host.SaveSealedFileAsync(FileName, Encoding.UTF8.GetBytes("answers at " + DateTime.Now.ToString("O")), false, cancellationToken)));
        Add("Save with dialog", async () =>
            host.SetStatus("Saved: " + await host.SaveSealedFileAsync(FileName, Encoding.UTF8.GetBytes("answers"), true, cancellationToken)));
        Add("Load sealed file", async () =>
            host.SetStatus("Loaded: " + Encoding.UTF8.GetString(await host.LoadSealedFileAsync(FileName, cancellationToken))));
        Add("Delete sealed file", async () =>
        {
            await host.DeleteSealedFileAsync(FileName, cancellationToken);
            host.SetStatus("Deleted.");
        });
        Add("Local archive", async () =>
            host.SetStatus("Archive: " + await host.SaveLocalArchiveAsync("answers-archive.bin", Encoding.UTF8.GetBytes("archive"), cancellationToken)));
        Add("OS check", async () =>
        {
            if (await host.VerifyOsIntegrityAsync(new OsIntegrityCheck(OsIntegrityModule.Login, baseUrl, token, Session, CertSha256: pin), cancellationToken))
                host.SetStatus("Operating system check passed.");
        });
        Add("Go to the exam", async () =>
        {
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl), "exam-client"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await client.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                host.SetStatus(ServerNotice.Line(WireObject.ReadFaultCode(await response.Content.ReadAsStringAsync(cancellationToken), default, 0), StudentFault.Connect));
                return;
            }
            host.Swap(await response.Content.ReadAsByteArrayAsync(cancellationToken), Encoding.UTF8.GetBytes(Session));
        });

        host.SetContent(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Sign in", FontSize = 28 },
                buttons,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "Speaker level" }, level } },
            },
        });
        return Task.CompletedTask;
    }
}

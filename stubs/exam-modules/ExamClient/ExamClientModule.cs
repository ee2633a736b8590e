// Stand-in for the exam server's exam module ("exam-client"): it shows that the shell swapped to it
// and what session it was handed.
using System.Text;
using Avalonia.Controls;
using Briraria.Host.Contracts;

namespace ExamClient;

[ModuleExport("exam-client")]
public sealed class ExamClientModule : ISessionModule
{
    public Task RunAsync(IShellHost host, byte[] sessionOpaque, CancellationToken cancellationToken)
    {
        var session = Encoding.UTF8.GetString(sessionOpaque);
        host.SetExamSession(session);
        host.SetStatus("Exam module running.");
        var finish = new Button { Content = "Finish and unlock" };
        finish.Click += (_, _) =>
        {
            host.SetExamLock(ExamSessionControl.None);
            host.SetStatus("Exam finished.");
        };
        host.SetContent(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Exam", FontSize = 28 },
                new TextBlock { Text = "Session: " + session },
                new TextBox { Watermark = "Answer", Width = 400, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left },
                finish,
            },
        });
        return Task.CompletedTask;
    }
}

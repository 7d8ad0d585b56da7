/*
 * Runs the AI script assistant window against a local Python server and checks the assistant's
 * refusals. StartStandIn picks a free loopback port, starts stubs/ai_server.py on it and polls
 * until the port accepts connections. The first test opens two files and adds each as a target,
 * then sends a requirement to that port and applies the one reply that holds a change. The second
 * test expects each send to be stopped: by the model-name message, the HTTPS rule, a malformed
 * address, and a target whose file changed on disk after it was added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using MirScriptEditor;
using Xunit;

public class AiTests
{
    static Process StartStandIn(out int port)
    {
        // Binding port 0 makes the OS choose a free port; the listener is stopped right after its
        // number is read so the Python process can bind that port itself.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        // The script is found four directories above the test output directory, so the build
        // output must keep that depth below the repository root.
        string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ai_server.py"));
        Process server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port) { UseShellExecute = false, RedirectStandardError = true });
        // The empty handler and BeginErrorReadLine keep the redirected stderr pipe drained, so the
        // child cannot stall on a full buffer.
        server.ErrorDataReceived += delegate { };
        server.BeginErrorReadLine();
        // Up to 100 connection attempts with 50 ms sleeps in between, about five seconds in all;
        // the first connect that succeeds returns the running process.
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return server; }
            catch (SocketException) { System.Threading.Thread.Sleep(50); }
        }
        // The process is killed before the timeout is thrown, so a server that never listened does
        // not outlive the test.
        server.Kill();
        throw new TimeoutException("stand-in AI server did not start");
    }

    [Fact]
    public void AssistantSendsTwoTargetsAndAppliesTheReply()
    {
        int port;
        // The finally block kills the server even when an assertion fails, and the using block
        // then disposes the Process object.
        using (Process server = StartStandIn(out port))
        try
        {
            Ui.WithMainForm((form, home) =>
            {
                SampleServer version = new SampleServer(home);
                Ui.Get<ConfigManager>(form, "_cfg").CurServerDir = version.Root;
                Ui.Call(form, "ShowAiScriptAssistant");
                Form ai = Ui.Get<Form>(form, "_aiAssistant");
                // Each file is opened before AddCurrent is called, so each call follows the file
                // just opened; two files give the two target rows asserted next.
                foreach (string file in new[] { "Market_Def/Shop-0.txt", "QuestDiary/Common.txt" })
                {
                    form.OpenFileExternal(Path.Combine(version.Envir, file.Replace('/', Path.DirectorySeparatorChar)));
                    Ui.Call(ai, "AddCurrent");
                }
                ListView targets = Ui.Get<ListView>(ai, "_targetList");
                Assert.Equal(2, targets.Items.Count);
                // Plain HTTP is used here because the address is loopback; the second test shows a
                // non-local http address being refused.
                Ui.Get<TextBox>(ai, "_endpoint").Text = "http://127.0.0.1:" + port + "/v1/chat/completions";
                Ui.Get<TextBox>(ai, "_model").Text = "stand-in";
                Ui.Get<TextBox>(ai, "_requirement").Text = "把 已传送 改为 传送完成";
                // Only the form titled 确认 AI 请求外发 is answered OK; the handler returns null for
                // every other form.
                using (new Ui.Dialogs(f => f.Text == "确认 AI 请求外发" ? DialogResult.OK : (DialogResult?)null))
                {
                    Task send = (Task)Ui.Call(ai, "SendAsync");
                    // The status label's text is the failure message, so a send that does not
                    // finish reports the last status the assistant showed.
                    Assert.True(Ui.Pump(30000, () => send.IsCompleted), Ui.Get<Label>(ai, "_status").Text);
                }
                // The fourth column holds the status: Common.txt, the second target, expects one
                // pending change, and Shop-0.txt expects none.
                Assert.Equal("修改待确认（1 项）", targets.Items[1].SubItems[3].Text);
                Assert.Equal("没有修改建议", targets.Items[0].SubItems[3].Text);
                targets.Items[1].Selected = true;
                Ui.Call(ai, "ApplyTarget");
                // The applied change must appear in the editor text, and the row's status must
                // move on to 已应用／未保存.
                Assert.Contains("SENDMSG 6 传送完成", Ui.Get<RichTextBox>(form, "CurTextBox").Text);
                Assert.Equal("已应用／未保存", targets.Items[1].SubItems[3].Text);
            });
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void AssistantRefusesAnEmptyRequirementAndABadEndpoint()
    {
        Ui.WithMainForm((form, home) =>
        {
            Ui.Call(form, "ShowAiScriptAssistant");
            Form ai = Ui.Get<Form>(form, "_aiAssistant");
            Ui.Call(ai, "AddCurrent");
            Ui.Get<TextBox>(ai, "_model").Text = "m";
            Ui.Get<TextBox>(ai, "_endpoint").Text = "http://example.com/v1/chat/completions";
            Label status = Ui.Get<Label>(ai, "_status");
            ((Task)Ui.Call(ai, "SendAsync")).Wait();
            // The requirement box is still empty at this point, and the first refusal expected is
            // the one starting 请填写有效的模型名.
            Assert.StartsWith("请填写有效的模型名", status.Text);
            Ui.Get<TextBox>(ai, "_requirement").Text = "加注释";
            ((Task)Ui.Call(ai, "SendAsync")).Wait();
            Assert.Equal("接口地址必须使用 HTTPS（本机地址除外）。", status.Text);
            // An address with no scheme gets its own message, distinct from the HTTPS rule.
            Ui.Get<TextBox>(ai, "_endpoint").Text = "api.example.com";
            ((Task)Ui.Call(ai, "SendAsync")).Wait();
            Assert.StartsWith("请填写完整的接口地址", status.Text);

            // A target whose file changed on disk since it was loaded is not sent.
            SampleServer version = new SampleServer(home);
            Ui.Get<ConfigManager>(form, "_cfg").CurServerDir = version.Root;
            string file = version.Write("Mir200/Envir/QuestDiary/Common.txt", "[@done]\r\n");
            form.OpenFileExternal(file);
            // Removing and re-adding leaves the newly opened Common.txt as the target named 目标 A
            // in the message.
            Ui.Call(ai, "RemoveTarget");
            Ui.Call(ai, "AddCurrent");
            File.AppendAllText(file, "#ACT\r\n");
            // A loopback address passes the HTTPS rule, so the refusal that follows can only come
            // from the changed-file check.
            Ui.Get<TextBox>(ai, "_endpoint").Text = "http://127.0.0.1:9/v1/chat/completions";
            ((Task)Ui.Call(ai, "SendAsync")).Wait();
            Assert.StartsWith("目标 A 的磁盘内容与编辑器加载时不一致", status.Text);
        });
    }
}

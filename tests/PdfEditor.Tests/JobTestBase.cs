using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PdfEditor;
using Xunit;

// What the job tests share: a temp folder, the window they may open, and a guard that closes any
// dialog left open and fails the test.
public abstract class JobTestBase : IDisposable
{
    protected const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    protected readonly string dir;
    readonly List<string> dialogs = new List<string>();
    readonly EventHandler guard;
    private protected MainForm f;

    protected JobTestBase(string prefix)
    {
        dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Pdfium.Init();
        Win11.Init();
        Theme.Apply("Песочная");
        guard = (s, e) =>
        {
            foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x.Visible && x.Modal).ToList()) { dialogs.Add(d.Text); d.Close(); }
        };
        Application.Idle += guard;
    }

    public virtual void Dispose()
    {
        Application.Idle -= guard;
        if (f != null) f.Dispose();
        try { Directory.Delete(dir, true); } catch { }
        Assert.Empty(dialogs);
    }

    // o is the object, or the Type for a static member.
    protected static object Call(object o, string name, params object[] args)
    {
        Type t = o as Type ?? o.GetType();
        MethodInfo m = t.GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
        try { return m.Invoke(m.IsStatic ? null : o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    protected static T Get<T>(object o, string name)
    {
        Type t = o as Type ?? o.GetType();
        MemberInfo m = t.GetMember(name, Any).First();
        object target = o is Type ? null : o;
        return (T)(m is FieldInfo fi ? fi.GetValue(target) : ((PropertyInfo)m).GetValue(target));
    }

    // Pumps the window's messages until the condition holds (at most 20 s).
    protected static void Until(Func<bool> done)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    // The program as the build lays it in the tests' folder (the runner loads shadow copies).
    protected static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Construct PDF.exe");

    // The program started with mono in a process of its own, as a user, the installer or the
    // task scheduler starts it; its exit code.
    protected static int Launch(string args, string cwd = null)
    {
        var si = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false };
        if (cwd != null) si.WorkingDirectory = cwd;
        using (var p = System.Diagnostics.Process.Start(si))
        {
            // A copy that stays (a window of its own) is ended, so the run does not wait on it.
            bool ended = p.WaitForExit(60000);
            if (!ended) p.Kill();
            Assert.True(ended);
            return p.ExitCode;
        }
    }

    private protected PdfDoc Doc { get { return Get<PdfDoc>(f, "doc"); } }
}

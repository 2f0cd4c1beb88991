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

    private protected PdfDoc Doc { get { return Get<PdfDoc>(f, "doc"); } }
}

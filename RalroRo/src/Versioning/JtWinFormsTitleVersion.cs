/*
 * On module load, subscribes once to Application.Idle. Each idle pass copies the open forms and
 * handles every one that is not disposed, not yet tracked and not a JtBaseForm. Such a form is
 * recorded in a weak table, has its TextChanged hooked and gets the version suffix. Later title
 * changes reach the same Apply path, which skips titles already suffixed.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace RalroRo.Versioning;

/// <summary>
/// JtBaseForm'dan türemeyen açık formların başlığına sürüm ekler.
/// Formlar Application.Idle sırasında taranır.
/// </summary>
internal static class JtWinFormsTitleVersion
{
    /// <summary>
    /// Weak keys let closed forms be collected without unsubscribing; the value is only a presence
    /// marker.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object?> Tracked = new();
    private static int _installed;

    [ModuleInitializer]
    internal static void InstallOnModuleLoad()
    {
        // Exceptions are swallowed so a failure here cannot break loading of the module.
        try
        {
            Install();
        }
        catch
        {
        }
    }

    internal static void Install()
    {
        // Exchange returns the previous value, so only the first caller subscribes and any later
        // call returns.
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }

        Application.Idle += OnApplicationIdle;
    }

    private static void OnApplicationIdle(object? sender, EventArgs e)
    {
        Form[] openFormsCollection;
        try
        {
            var snapshot = Application.OpenForms;
            // Working on an array copy means forms opened or retitled during the loop do not
            // change what is iterated.
            openFormsCollection = new Form[snapshot.Count];
            ((ICollection)snapshot).CopyTo(openFormsCollection, 0);
        }
        catch
        {
            return;
        }

        foreach (var form in openFormsCollection)
        {
            if (form is null || form.IsDisposed || form is JtBaseForm)
            {
                continue;
            }

            if (Tracked.TryGetValue(form, out _))
            {
                continue;
            }

            Tracked.Add(form, new object());
            form.TextChanged += OnFormTextChanged;
            Apply(form);
        }
    }

    private static void OnFormTextChanged(object? sender, EventArgs e)
    {
        if (sender is Form form)
        {
            Apply(form);
        }
    }

    private static void Apply(Form form)
    {
        if (form.IsDisposed)
        {
            return;
        }

        if (JtVersionTitle.HasSuffix(form.Text))
        {
            return;
        }

        // Setting Text raises TextChanged and re-enters Apply, which then stops at the HasSuffix
        // check.
        form.Text = JtVersionTitle.Compose(form.Text);
    }
}

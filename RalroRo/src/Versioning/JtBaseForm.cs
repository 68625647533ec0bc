using System;
using System.Windows.Forms;

namespace RalroRo.Versioning;

/// <summary>
/// Tüm RalroRo WinForms ekranları için ortak base.
/// Başlık her zaman " - [vMAJOR.MINOR.BUILD.REVISION]" ile biter.
/// Ekran kendi başlığını her değiştirse bile bu değer korunur.
/// </summary>
public class JtBaseForm : Form
{
    /// <summary>
    /// Guards against reentry, since setting Text raises OnTextChanged again.
    /// </summary>
    private bool _applyingVersionTitle;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyVersionTitle();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // Changes made before the handle exists are left alone, and OnHandleCreated then applies
        // the suffix once.
        if (IsHandleCreated)
        {
            ApplyVersionTitle();
        }
    }

    private void ApplyVersionTitle()
    {
        // Returning once the suffix is present ends the cycle of title updates.
        if (_applyingVersionTitle || DesignMode || JtVersionTitle.HasSuffix(Text))
        {
            return;
        }

        _applyingVersionTitle = true;
        try
        {
            Text = JtVersionTitle.Compose(Text);
        }
        finally
        {
            _applyingVersionTitle = false;
        }
    }
}

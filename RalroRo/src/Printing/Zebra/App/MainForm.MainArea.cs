/*
 * Builds the main working area: a vertical split with the label editor on the left and the
 * sequence grid on the right. The editor side has a fixed toolbar row whose zoom and grid controls
 * write straight into the design surface, and a body holding the preview box and the editor card.
 * A PreviewLayoutClosure keeps that body laid out by reacting to body size and visibility changes,
 * to the card being shown or hidden, and to template or selection changes on the surface. The
 * editor card groups the format fields, the koli order checks and the selected element's position,
 * each with its own apply button.
 */
namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>Controls the responsive preview layout works on (see MainForm.PreviewLayoutAndSpecialScope.cs).</summary>
    private sealed partial class PreviewLayoutClosure
    {
        /// <summary>
        /// These fields are filled once in BuildEditorArea before any handler is attached, which is
        /// why they start as null!.
        /// </summary>
        public MainForm owner = null!;
        public Panel body = null!;
        public Control previewBox = null!;
    }

    /// <summary>
    /// The main area: on the left the design surface with zoom and grid above it and the editor
    /// card (format settings and selected element position) below it; on the right the summary,
    /// the sequence grid and, under the log, the remaining-count line.
    /// </summary>
    private Control BuildMainArea()
    {
        // Vertical orientation puts the two panels side by side, the editor in Panel1 and the grid
        // in Panel2.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            BackColor = Color.FromArgb(238, 241, 246),
            SplitterWidth = 5
        };
        split.Panel1.Controls.Add(BuildEditorArea());
        split.Panel2.Controls.Add(BuildRightSequenceGrid());
        // The splitter can only be placed once the window has its real width.
        Shown += (_, _) => SetSplitterDistanceSafe(split, split.ClientSize.Width * 45 / 100);
        return split;
    }

    private Control BuildEditorArea()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(4),
            BackColor = Color.FromArgb(238, 241, 246)
        };
        // The toolbar row is fixed at 36 px and the body takes all the remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // No wrapping, so zoom, grid and the editor-card button always stay on one line.
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
        AddFormatField(toolbar, "Zoom %", _zoomNumber);
        _gridCheck.Margin = new Padding(4, 6, 8, 0);
        toolbar.Controls.Add(_gridCheck);
        var editorButton = MakeButton("Editör Kartı", (_, _) => TogglePositionPanel(), 116);
        toolbar.Controls.Add(editorButton);
        // Each zoom change is passed to the surface as a whole percent and repainted at once, with
        // no apply step.
        _zoomNumber.ValueChanged += (_, _) =>
        {
            _surface.ZoomPercent = (int)_zoomNumber.Value;
            _surface.Invalidate();
        };
        _gridCheck.CheckedChanged += (_, _) =>
        {
            _surface.ShowGrid = _gridCheck.Checked;
            _surface.Invalidate();
        };

        var body = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.FromArgb(238, 241, 246) };
        // The 300×300 size is only a starting size; the closure handlers resize the box and
        // surface to fit the body.
        var previewBox = new Panel { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(42, 42, 42), Width = 300, Height = 300 };
        previewBox.Controls.Add(_surface);
        // Fills the editor card before it is added to the body next to the preview box.
        BuildPositionPanel();
        body.Controls.Add(previewBox);
        body.Controls.Add(_positionPanel);

        var closure = new PreviewLayoutClosure { owner = this, body = body, previewBox = previewBox };
        body.SizeChanged += closure.BodyPanel_SizeChanged;
        body.Resize += closure.BodyPanel_Resize;
        body.VisibleChanged += closure.BodyPanel_VisibleChanged;
        // Showing or hiding the card through the toolbar button changes the space left for the
        // preview, so the layout is recomputed.
        _positionPanel.VisibleChanged += (_, _) => closure.ApplyPreviewResponsiveLayout();
        _surface.TemplateChanged += closure.DesignerSurface_TemplateChanged;
        _surface.SelectedElementChanged += closure.DesignerSurface_ElementSelectionChanged;

        WireFormatLiveUpdateEvents();
        WireElementPanelLiveUpdateEvents();

        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(body, 0, 1);
        return layout;
    }

    /// <summary>
    /// The editor card: the label format (size, DPI, module, offsets, speed, darkness, direction,
    /// margin, data start row, module policy, koli order) and the selected element's position.
    /// </summary>
    private void BuildPositionPanel()
    {
        // AutoScroll lets the card scroll when its fields need more room than the body gives it.
        _positionPanel.AutoScroll = true;
        _positionPanel.BorderStyle = BorderStyle.FixedSingle;

        // The format fields wrap onto new lines as the card narrows; each caption and box pair
        // below wraps as one unit.
        var format = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(2) };
        // Each caption stays on the same line as its box when the card wraps.
        void AddField(string label, Control control)
        {
            var pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
            AddFormatField(pair, label, control);
            format.Controls.Add(pair);
        }

        AddField("En", _labelWidthNumber);
        AddField("Boy", _labelHeightNumber);
        AddField("DPI", _dpiCombo);
        AddField("Mod(px)", _moduleNumber);
        AddField("Hız", _speedNumber);
        AddField("Koyuluk", _darknessNumber);
        AddField("Yön", _directionCombo);
        AddField("K.Boş", _marginNumber);
        AddField("Baskı X", _offsetXNumber);
        AddField("Baskı Y", _offsetYNumber);
        AddField("İlk X", _physicalOffsetXNumber);
        AddField("İlk Y", _physicalOffsetYNumber);
        AddField("Veri satırı", _dataStartRowNumber);
        AddField("Modülü alana sığdır", _autoFitCodeModuleCheck);
        AddField("İstenen modülü koru", _keepRequestedCodeModuleCheck);
        _koliFirstCheck.Margin = new Padding(4, 0, 4, 0);
        _koliAfterCheck.Margin = new Padding(4, 0, 4, 0);
        format.Controls.Add(_koliFirstCheck);
        format.Controls.Add(_koliAfterCheck);
        // Applying the format does not scale element positions to a new label size, and the change
        // is logged.
        var formatApply = MakeEditorApplyButton("Formatı Uygula", (_, _) => ApplyFormatSettingsToActiveTemplate(scaleElementsForLabelSizeChange: false, writeLog: true));
        formatApply.Dock = DockStyle.None;
        formatApply.Size = new Size(130, 30);
        format.Controls.Add(formatApply);

        // Two caption and value pairs per row: 80 px caption columns and the value columns sharing
        // the rest half and half.
        var element = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 4, AutoSize = true, Padding = new Padding(4) };
        element.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80f));
        element.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        element.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80f));
        element.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        AddPositionRow(element, 0, 0, "Eleman", _selectedElementText);
        AddPositionRow(element, 0, 2, "Font", _fontNumber);
        AddPositionRow(element, 1, 0, "X (mm)", _xNumber);
        AddPositionRow(element, 1, 2, "Y (mm)", _yNumber);
        AddPositionRow(element, 2, 0, "Genişlik", _wNumber);
        AddPositionRow(element, 2, 2, "Yükseklik", _hNumber);
        AddPositionRow(element, 3, 0, "Kalın", _boldCheck);
        // The apply button sits in the last cell of row 3, beside the Kalın check.
        element.Controls.Add(MakeEditorApplyButton("Konumu Uygula", (_, _) => ApplySelectedElementPanel(writeLog: true)), 3, 3);

        // Docked to the top in reverse order, so the format block comes first.
        _positionPanel.Controls.Add(element);
        _positionPanel.Controls.Add(format);
        // The two tooltips explain the module policy: shrink the code module to fit the element,
        // or print the requested Mod(px) as it is.
        _editorToolTip.SetToolTip(_autoFitCodeModuleCheck, "DataMatrix/barkod modülü eleman alanına sığacak şekilde küçültülür.");
        _editorToolTip.SetToolTip(_keepRequestedCodeModuleCheck, "İstenen modül (Mod px) olduğu gibi basılır.");
    }
}

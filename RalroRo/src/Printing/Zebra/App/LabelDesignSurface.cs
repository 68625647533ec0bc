/*
 * Interactive WinForms canvas that previews a label template filled with one data row and lets the
 * user select, move and resize its elements with the mouse and keyboard. The template and row
 * arrive through SetTemplate. Painting maps millimetre geometry to pixels through
 * GetLabelRectangle and ElementRect, and draws elements in ascending ZIndex. Mouse-down picks a
 * hit element or a resize handle of the primary selection; mouse-move converts pixel deltas to
 * millimetres and installs a new template through ReplaceSelectedElement or MoveSelectedElements;
 * mouse-up ends the gesture. Selection is a case-insensitive id set plus one primary id, whose
 * element alone shows handles, and each edit raises TemplateChanged with the new template.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.Printing.Zebra.Printing;

namespace RalroRo.Printing.Zebra.App;

public sealed class LabelDesignSurface : Control
{
    /// <summary>
    /// Side length in pixels of each square resize handle; OnPaint also uses it as the offset of
    /// the label's drop shadow.
    /// </summary>
    private const int ResizeHandlePixels = 10;
    public event EventHandler<LabelTemplate>? TemplateChanged;
    public event EventHandler<LabelElement?>? SelectedElementChanged;

    /// <summary>
    /// Current template; edits assign the template returned by ReplaceElement or Clone back to this
    /// field.
    /// </summary>
    private LabelTemplate? _template;
    private ILabelRow? _row;
    /// <summary>
    /// Primary selection: the element that shows handles, the one a resize applies to, and the one
    /// SelectedElement returns.
    /// </summary>
    private string? _selectedElementId;
    private string _emptyMessage = "Dosya yukleyin veya template secin.";
    /// <summary>
    /// All selected ids, compared case-insensitively to match the lookup in SelectedElement; group
    /// moves apply to every element listed here.
    /// </summary>
    private readonly HashSet<string> _selectedElementIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True between a mouse-down that targeted an element and the next mouse-up; OnMouseMove edits
    /// only while it is set.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Handle grabbed at mouse-down, or None for a plain move.
    /// </summary>
    private ResizeAnchor _resizeAnchor = ResizeAnchor.None;
    /// <summary>
    /// Smallest width and height, in mm, that a resize can produce.
    /// </summary>
    private static readonly decimal MinimumElementSizeMm = 0.5m;
    /// <summary>
    /// Positions and resize edges are clamped to plus or minus this many mm, so elements may sit
    /// outside the label but only within this range.
    /// </summary>
    private static readonly decimal FreeCanvasLimitMm = 300m;
    /// <summary>
    /// Zoom as a percentage; PixelsPerMm turns it into a scale, and GetLabelRectangle shrinks the
    /// label further if it would not fit the control.
    /// </summary>
    public int ZoomPercent { get; set; } = 220;
    public bool ShowGrid { get; set; } = true;
    /// <summary>
    /// Mouse position from the previous event; drags use the difference from it, so each move event
    /// applies only the movement since the last one.
    /// </summary>
    private Point _lastMouse;

    /// <summary>
    /// Double buffering stops flicker from the full repaint that each edit triggers; Selectable
    /// with TabStop lets the control take focus, so ProcessCmdKey receives arrow keys and Ctrl+A.
    /// </summary>
    public LabelDesignSurface()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(42, 42, 42);
        Cursor = Cursors.Default;
        TabStop = true;
        SetStyle(ControlStyles.Selectable, true);
    }

    public LabelTemplate? Template => _template;
    public ILabelRow? Row => _row;
    /// <summary>
    /// Looks up the primary id in the template on each access, so it returns null once the id is
    /// cleared or no longer present.
    /// </summary>
    public LabelElement? SelectedElement => _template?.Elements.FirstOrDefault(x => string.Equals(x.Id, _selectedElementId, StringComparison.OrdinalIgnoreCase));
    public IReadOnlyCollection<string> SelectedElementIds => _selectedElementIds;

    /// <summary>
    /// Drops template, row and selection, so OnPaint shows only emptyMessage, or nothing when it is
    /// blank or null.
    /// </summary>
    public void ClearTemplate(string emptyMessage = "")
    {
        _template = null;
        _row = null;
        _selectedElementId = null;
        _selectedElementIds.Clear();
        _emptyMessage = emptyMessage ?? string.Empty;
        Invalidate();
        SelectedElementChanged?.Invoke(this, null);
    }

    /// <summary>
    /// Keeps any selected ids that still exist in the new template. If the primary element is gone,
    /// the lowest-ZIndex element becomes primary, and it seeds the set when no other id survived.
    /// Both arguments are required.
    /// </summary>
    public void SetTemplate(LabelTemplate template, ILabelRow row)
    {
        _template = template ?? throw new ArgumentNullException(nameof(template));
        _row = row ?? throw new ArgumentNullException(nameof(row));
        _emptyMessage = "Dosya yukleyin veya template secin.";
        _selectedElementIds.RemoveWhere(id => !_template.Elements.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)));
        if (SelectedElement is null)
        {
            _selectedElementId = _template.Elements.OrderBy(x => x.ZIndex).FirstOrDefault()?.Id;
        }
        if (!string.IsNullOrWhiteSpace(_selectedElementId) && _selectedElementIds.Count == 0)
        {
            _selectedElementIds.Add(_selectedElementId!);
        }
        Invalidate();
        SelectedElementChanged?.Invoke(this, SelectedElement);
    }

    /// <summary>
    /// Makes id the single selection; a null or blank id clears the selection.
    /// </summary>
    public void SelectElement(string? id)
    {
        _selectedElementIds.Clear();
        _selectedElementId = id;
        if (!string.IsNullOrWhiteSpace(id))
        {
            _selectedElementIds.Add(id);
        }
        Invalidate();
        SelectedElementChanged?.Invoke(this, SelectedElement);
    }

    /// <summary>
    /// Ctrl+A handler: selects every element with a non-blank id and makes the lowest-ZIndex
    /// element primary.
    /// </summary>
    public void SelectAllElements()
    {
        if (_template is null) return;
        _selectedElementIds.Clear();
        foreach (var id in _template.Elements.Select(x => x.Id).Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            _selectedElementIds.Add(id);
        }
        _selectedElementId = _template.Elements.OrderBy(x => x.ZIndex).FirstOrDefault()?.Id;
        Invalidate();
        SelectedElementChanged?.Invoke(this, SelectedElement);
    }

    /// <summary>
    /// Swaps in the element with the same id, makes it primary and adds it to the set without
    /// removing other ids. Every single-element move and resize goes through here, so
    /// TemplateChanged fires on each drag step.
    /// </summary>
    public void ReplaceSelectedElement(LabelElement element)
    {
        if (_template is null)
        {
            return;
        }

        _template = _template.ReplaceElement(element);
        _selectedElementId = element.Id;
        _selectedElementIds.Add(element.Id);
        TemplateChanged?.Invoke(this, _template);
        SelectedElementChanged?.Invoke(this, element);
        Invalidate();
    }

    /// <summary>
    /// Without both a template and a row, only the empty message is drawn. Otherwise the label is
    /// painted as a white card with a shadow, an optional 5 mm grid and its visible elements in
    /// ascending ZIndex, so a higher ZIndex draws on top. This is the reverse of the order HitTest
    /// searches.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        e.Graphics.Clear(BackColor);

        if (_template is null || _row is null)
        {
            if (!string.IsNullOrWhiteSpace(_emptyMessage)) DrawCenteredText(e.Graphics, _emptyMessage);
            return;
        }

        var labelRect = GetLabelRectangle();
        using var shadow = new SolidBrush(Color.FromArgb(70, 0, 0, 0));
        e.Graphics.FillRectangle(shadow, labelRect.X + ResizeHandlePixels, labelRect.Y + ResizeHandlePixels, labelRect.Width, labelRect.Height);
        using var labelBrush = new SolidBrush(Color.White);
        e.Graphics.FillRectangle(labelBrush, labelRect);
        e.Graphics.DrawRectangle(Pens.LightGray, labelRect);

        if (ShowGrid) DrawGrid(e.Graphics, labelRect);

        foreach (var element in _template.Elements.Where(x => x.Visible).OrderBy(x => x.ZIndex))
        {
            DrawElement(e.Graphics, labelRect, element);
        }
    }

    /// <summary>
    /// Focus is taken first so later key presses reach ProcessCmdKey. The primary element's handles
    /// are tested before the hit test because a handle straddles the element edge and may lie over
    /// another element; pressing one keeps the primary element as the target. Otherwise the topmost
    /// element under the cursor becomes the target, and its own handles are checked as well.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        if (_template is null || e.Button != MouseButtons.Left)
        {
            base.OnMouseDown(e);
            return;
        }

        var multiSelect = (ModifierKeys & Keys.Control) == Keys.Control;
        var selected = SelectedElement;
        var initialResizeAnchor = selected is null ? ResizeAnchor.None : GetResizeAnchor(selected, e.Location);
        var hit = initialResizeAnchor == ResizeAnchor.None ? HitTest(e.Location) : selected;
        var resizeAnchor = initialResizeAnchor;
        if (hit is not null && resizeAnchor == ResizeAnchor.None)
        {
            resizeAnchor = GetResizeAnchor(hit, e.Location);
        }
        // A click on empty space clears the selection unless Ctrl is held.
        if (hit is null)
        {
            if (!multiSelect)
            {
                _selectedElementIds.Clear();
                _selectedElementId = null;
            }
        }
        else
        {
            // A Ctrl click toggles the element in the set. An added element becomes primary; a
            // removed one hands the primary role to another selected element and starts no drag.
            if (multiSelect && resizeAnchor == ResizeAnchor.None)
            {
                if (_selectedElementIds.Contains(hit.Id))
                {
                    _selectedElementIds.Remove(hit.Id);
                    _selectedElementId = _selectedElementIds.FirstOrDefault();
                    hit = null;
                }
                else
                {
                    _selectedElementIds.Add(hit.Id);
                    _selectedElementId = hit.Id;
                }
            }
            else if (_selectedElementIds.Contains(hit.Id))
            {
                // Clicking an element that is already in a multi-selection only changes the
                // primary, so the group stays together and the drag moves all of its elements.
                _selectedElementId = hit.Id;
            }
            else
            {
                // A plain click on an unselected element replaces the whole selection. A Ctrl press on a handle of an
                // unselected element adds it.
                if (!multiSelect)
                {
                    _selectedElementIds.Clear();
                }
                _selectedElementIds.Add(hit.Id);
                _selectedElementId = hit.Id;
            }
        }
        // A drag starts only when an element is still targeted. A Ctrl click that removed an
        // element set hit to null, so no move or resize follows it.
        _lastMouse = e.Location;
        _dragging = hit is not null;
        _resizeAnchor = _dragging ? resizeAnchor : ResizeAnchor.None;
        SelectedElementChanged?.Invoke(this, SelectedElement);
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging || _template is null || SelectedElement is null)
        {
            // When no drag is active, only the cursor changes, showing whether a handle or an
            // element is under the pointer.
            Cursor = GetCursorForPoint(e.Location);
            base.OnMouseMove(e);
            return;
        }

        var delta = new Size(e.X - _lastMouse.X, e.Y - _lastMouse.Y);
        _lastMouse = e.Location;

        // Pixels become mm through the label width ratio for both axes. Example: a 100 mm label
        // drawn 468 px wide gives about 0.2137 mm per pixel, so a 10 px move shifts the element by
        // about 2.14 mm.
        var mmPerPixel = MmPerPixel();
        var deltaX = delta.Width * mmPerPixel;
        var deltaY = delta.Height * mmPerPixel;
        var element = SelectedElement;
        // A resize applies to the primary element alone, even when several are selected; a move
        // shifts the whole set when it holds more than one id.
        if (_resizeAnchor != ResizeAnchor.None)
        {
            ReplaceSelectedElement(ResizeElement(element, _resizeAnchor, deltaX, deltaY));
        }
        else if (_selectedElementIds.Count > 1)
        {
            MoveSelectedElements(deltaX, deltaY);
        }
        else
        {
            var moved = element.MoveTo(Clamp(element.XMm + deltaX, -FreeCanvasLimitMm, FreeCanvasLimitMm), Clamp(element.YMm + deltaY, -FreeCanvasLimitMm, FreeCanvasLimitMm));
            ReplaceSelectedElement(moved);
        }

        base.OnMouseMove(e);
    }

    /// <summary>
    /// Ends any drag or resize; the template already holds the result of each step, so nothing is
    /// committed here.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        _dragging = false;
        _resizeAnchor = ResizeAnchor.None;
        Cursor = GetCursorForPoint(e.Location);
        base.OnMouseUp(e);
    }

    /// <summary>
    /// Handles Ctrl+A and the arrow keys while a template is loaded and passes all other keys to
    /// the base class. Returning true marks the key as consumed, so arrows do not move focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_template is null)
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }

        var key = keyData & Keys.KeyCode;

        if (key == Keys.A && (keyData & Keys.Control) == Keys.Control)
        {
            SelectAllElements();
            return true;
        }

        if (SelectedElement is null)
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }

        if (key is not (Keys.Left or Keys.Right or Keys.Up or Keys.Down))
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Nudge size in mm: Ctrl gives 1, Shift 0.5 and neither 0.1; Ctrl wins when both are held.
        var step = (keyData & Keys.Control) == Keys.Control
            ? 1m
            : (keyData & Keys.Shift) == Keys.Shift
                ? 0.5m
                : 0.1m;
        var stepX = key switch
        {
            Keys.Left => -step,
            Keys.Right => step,
            _ => 0m
        };
        var stepY = key switch
        {
            Keys.Up => -step,
            Keys.Down => step,
            _ => 0m
        };

        // Same split as dragging: several selected ids move together, otherwise only the primary
        // element moves.
        if (_selectedElementIds.Count > 1)
        {
            MoveSelectedElements(stepX, stepY);
        }
        else
        {
            ReplaceSelectedElement(SelectedElement.MoveTo(
                Clamp(SelectedElement.XMm + stepX, -FreeCanvasLimitMm, FreeCanvasLimitMm),
                Clamp(SelectedElement.YMm + stepY, -FreeCanvasLimitMm, FreeCanvasLimitMm)));
        }
        return true;
    }

    /// <summary>
    /// Builds a new element list in which every selected element is shifted and clamped and the
    /// others are unchanged, then installs it through Clone. Each element is clamped separately, so
    /// once one reaches the limit while others keep moving, their spacing changes.
    /// </summary>
    private void MoveSelectedElements(decimal deltaX, decimal deltaY)
    {
        if (_template is null || _selectedElementIds.Count == 0) return;
        var updatedElements = _template.Elements
            .Select(element => _selectedElementIds.Contains(element.Id)
                ? element.MoveTo(
                    Clamp(element.XMm + deltaX, -FreeCanvasLimitMm, FreeCanvasLimitMm),
                    Clamp(element.YMm + deltaY, -FreeCanvasLimitMm, FreeCanvasLimitMm))
                : element)
            .ToList();
        _template = _template.Clone(elements: updatedElements);
        TemplateChanged?.Invoke(this, _template);
        SelectedElementChanged?.Invoke(this, SelectedElement);
        Invalidate();
    }

    /// <summary>
    /// Works on edge coordinates. The edges named by the anchor move by the delta, then all four
    /// edges are clamped to the free canvas. If the box becomes narrower or shorter than the
    /// minimum, the moving edge is pushed back so the opposite edge stays put. Example: x 10 and
    /// width 20 dragged West by 25 mm gives left 35 against right 30, so left becomes 29.5 and the
    /// width 0.5.
    /// </summary>
    private LabelElement ResizeElement(LabelElement element, ResizeAnchor anchor, decimal deltaX, decimal deltaY)
    {
        if (_template is null)
        {
            return element;
        }

        var left = element.XMm;
        var top = element.YMm;
        var right = element.XMm + element.WidthMm;
        var bottom = element.YMm + element.HeightMm;

        if (anchor is ResizeAnchor.West or ResizeAnchor.NorthWest or ResizeAnchor.SouthWest) left += deltaX;
        if (anchor is ResizeAnchor.East or ResizeAnchor.NorthEast or ResizeAnchor.SouthEast) right += deltaX;
        if (anchor is ResizeAnchor.North or ResizeAnchor.NorthWest or ResizeAnchor.NorthEast) top += deltaY;
        if (anchor is ResizeAnchor.South or ResizeAnchor.SouthWest or ResizeAnchor.SouthEast) bottom += deltaY;

        left = Clamp(left, -FreeCanvasLimitMm, FreeCanvasLimitMm);
        top = Clamp(top, -FreeCanvasLimitMm, FreeCanvasLimitMm);
        right = Clamp(right, -FreeCanvasLimitMm, FreeCanvasLimitMm);
        bottom = Clamp(bottom, -FreeCanvasLimitMm, FreeCanvasLimitMm);

        if (right - left < MinimumElementSizeMm)
        {
            if (anchor is ResizeAnchor.West or ResizeAnchor.NorthWest or ResizeAnchor.SouthWest) left = right - MinimumElementSizeMm;
            else right = left + MinimumElementSizeMm;
        }

        if (bottom - top < MinimumElementSizeMm)
        {
            if (anchor is ResizeAnchor.North or ResizeAnchor.NorthWest or ResizeAnchor.NorthEast) top = bottom - MinimumElementSizeMm;
            else bottom = top + MinimumElementSizeMm;
        }

        var width = Math.Max(MinimumElementSizeMm, right - left);
        var height = Math.Max(MinimumElementSizeMm, bottom - top);
        // Text elements get a font size scaled with the box; other types pass null for fontSizePt.
        decimal? fontSize = null;
        if (element.Type == LabelElementType.Text)
        {
            fontSize = ScaleTextFontForResize(element, width, height);
        }
        // Position and size are rounded to 0.01 mm, midpoint away from zero, so repeated drag
        // steps keep two decimals.
        return element.Clone(
            xMm: RoundMm(left),
            yMm: RoundMm(top),
            widthMm: RoundMm(width),
            heightMm: RoundMm(height),
            fontSizePt: fontSize);
    }

    /// <summary>
    /// The height ratio is preferred, so vertical and corner drags drive the font. When the height
    /// changed by less than 1 percent, as in a pure East or West drag, the width ratio is used
    /// instead. Example: height 10 to 12 mm at 10 pt gives 12 pt. The result is clamped to 3 to 120
    /// pt and rounded to 0.01.
    /// </summary>
    private static decimal ScaleTextFontForResize(LabelElement element, decimal newWidthMm, decimal newHeightMm)
    {
        var originalWidth = Math.Max(MinimumElementSizeMm, element.WidthMm);
        var originalHeight = Math.Max(MinimumElementSizeMm, element.HeightMm);
        var scaleX = newWidthMm / originalWidth;
        var scaleY = newHeightMm / originalHeight;
        var scale = Math.Abs(scaleY - 1m) >= 0.01m ? scaleY : scaleX;
        return Math.Round(Clamp(element.FontSizePt * scale, 3m, 120m), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Scales the label by PixelsPerMm, shrinks it (never enlarges it) to fit the control minus a
    /// 32 px margin, and centres it. Example: a 100 x 50 mm label at zoom 220 is 660 x 330 px; in a
    /// 500 x 400 control the fit factor is 468/660, giving 468 x 234 px at (16, 83).
    /// </summary>
    private Rectangle GetLabelRectangle()
    {
        if (_template is null)
        {
            return Rectangle.Empty;
        }

        var pixelsPerMm = PixelsPerMm();
        var width = Math.Max(1, (int)Math.Round(_template.LabelWidthMm * (decimal)pixelsPerMm));
        var height = Math.Max(1, (int)Math.Round(_template.LabelHeightMm * (decimal)pixelsPerMm));
        var availableWidth = Math.Max(24, Width - 32);
        var availableHeight = Math.Max(24, Height - 32);
        var fit = Math.Min(1d, Math.Min((double)availableWidth / width, (double)availableHeight / height));
        var fittedWidth = Math.Max(1, (int)Math.Round(width * fit));
        var fittedHeight = Math.Max(1, (int)Math.Round(height * fit));
        var x = Math.Max(0, (Width - fittedWidth) / 2);
        var y = Math.Max(0, (Height - fittedHeight) / 2);
        return new Rectangle(x, y, fittedWidth, fittedHeight);
    }

    /// <summary>
    /// Zoom 100 gives 3 px per mm and zoom 220 gives 6.6; a zoom under about 67 percent is floored
    /// at 2 px per mm.
    /// </summary>
    private float PixelsPerMm()
    {
        return Math.Max(2f, ZoomPercent / 100f * 3f);
    }

    /// <summary>
    /// Inverse of the scale actually drawn, taken from the fitted label width, so it stays correct
    /// when fitting shrinks the label below the zoom scale.
    /// </summary>
    private decimal MmPerPixel()
    {
        if (_template is null)
        {
            return 1m;
        }

        var rect = GetLabelRectangle();
        return rect.Width <= 0 ? 1m : _template.LabelWidthMm / rect.Width;
    }

    /// <summary>
    /// Maps preview bounds in mm, computed from the element and its resolved value, onto the label
    /// rectangle in proportion to label width and height. Width and height are at least 4 px, which
    /// keeps thin elements such as lines clickable.
    /// </summary>
    private Rectangle ElementRect(Rectangle labelRect, LabelElement element)
    {
        if (_template is null)
        {
            return Rectangle.Empty;
        }

        var bounds = ZplGeometryCalculator.GetPreviewBoundsMm(_template, element, ResolveValue(element));
        var x = labelRect.X + (int)Math.Round((double)(bounds.XMm / _template.LabelWidthMm) * labelRect.Width);
        var y = labelRect.Y + (int)Math.Round((double)(bounds.YMm / _template.LabelHeightMm) * labelRect.Height);
        var width = Math.Max(4, (int)Math.Round((double)(bounds.WidthMm / _template.LabelWidthMm) * labelRect.Width));
        var height = Math.Max(4, (int)Math.Round((double)(bounds.HeightMm / _template.LabelHeightMm) * labelRect.Height));
        return new Rectangle(x, y, width, height);
    }

    private void DrawGrid(Graphics graphics, Rectangle labelRect)
    {
        if (_template is null)
        {
            return;
        }

        // Grid lines are spaced 5 mm from the left and top edges; x = 0 is always drawn, and the
        // right or bottom edge is drawn only when that dimension is a multiple of 5.
        using var pen = new Pen(Color.FromArgb(235, 235, 235));
        for (decimal x = 0; x <= _template.LabelWidthMm; x += 5)
        {
            var px = labelRect.X + (int)Math.Round((double)(x / _template.LabelWidthMm) * labelRect.Width);
            graphics.DrawLine(pen, px, labelRect.Top, px, labelRect.Bottom);
        }
        for (decimal y = 0; y <= _template.LabelHeightMm; y += 5)
        {
            var py = labelRect.Y + (int)Math.Round((double)(y / _template.LabelHeightMm) * labelRect.Height);
            graphics.DrawLine(pen, labelRect.Left, py, labelRect.Right, py);
        }
    }

    private void DrawElement(Graphics graphics, Rectangle labelRect, LabelElement element)
    {
        // Draws by element type, then adds the dashed selection frame for any selected element;
        // only the primary element gets handles.
        var rect = ElementRect(labelRect, element);
        var value = ResolveValue(element);

        switch (element.Type)
        {
            case LabelElementType.Text:
                DrawText(graphics, rect, element, value);
                break;
            case LabelElementType.DataMatrix:
                DrawDataMatrix(graphics, rect, element, value);
                break;
            case LabelElementType.QrCode:
                DrawQrCodePlaceholder(graphics, rect, value);
                break;
            case LabelElementType.Barcode:
                DrawBarcode(graphics, rect, value, element.ShowHumanReadable);
                break;
            case LabelElementType.Line:
                // A line is drawn along the element's top edge, with a pen width equal to its
                // pixel height.
                using (var pen = new Pen(Color.Black, Math.Max(1, rect.Height)))
                graphics.DrawLine(pen, rect.Left, rect.Top, rect.Right, rect.Top);
                break;
            case LabelElementType.Box:
                graphics.DrawRectangle(Pens.Black, rect);
                break;
            case LabelElementType.Image:
                DrawImagePlaceholder(graphics, rect, element);
                break;
        }

        if (_selectedElementIds.Contains(element.Id))
        {
            DrawSelectionFrame(graphics, rect, string.Equals(element.Id, _selectedElementId, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static void DrawSelectionFrame(Graphics graphics, Rectangle rect, bool showHandles)
    {
        using var pen = new Pen(Color.FromArgb(40, 120, 230), 2f)
        {
            DashStyle = DashStyle.Dash
        };
        graphics.DrawRectangle(pen, rect);

        if (!showHandles) return;

        using var fill = new SolidBrush(Color.FromArgb(40, 120, 230));
        using var outline = new Pen(Color.White, 1f);
        // Draws all eight handles; their order does not matter here, unlike in GetResizeAnchor.
        foreach (var anchor in Enum.GetValues<ResizeAnchor>().Where(x => x != ResizeAnchor.None))
        {
            var handle = ResizeHandleRect(rect, anchor);
            graphics.FillRectangle(fill, handle);
            graphics.DrawRectangle(outline, handle);
        }
    }

    /// <summary>
    /// Font size follows the label's actual pixel scale rather than the zoom setting, so text
    /// shrinks with the fitted label. Points become mm through 25.4/72: 12 pt is about 4.23 mm, or
    /// about 28 px at 6.6 px per mm, with a 3 px minimum.
    /// </summary>
    private void DrawText(Graphics graphics, Rectangle rect, LabelElement element, string value)
    {
        if (_template is null)
        {
            return;
        }

        var labelRect = GetLabelRectangle();
        var pixelsPerMm = labelRect.Width <= 0 || _template.LabelWidthMm <= 0m
            ? PixelsPerMm()
            : labelRect.Width / (float)_template.LabelWidthMm;
        var fontSizeMm = (float)element.FontSizePt * 25.4f / 72f;
        var fontSize = Math.Max(3f, fontSizeMm * pixelsPerMm);
        using var font = new Font(element.FontFamily, fontSize, element.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
        flags |= element.HorizontalAlign switch
        {
            LabelHorizontalAlignment.Center => TextFormatFlags.HorizontalCenter,
            LabelHorizontalAlignment.Right => TextFormatFlags.Right,
            _ => TextFormatFlags.Left
        };
        flags |= element.VerticalAlign switch
        {
            LabelVerticalAlignment.Middle => TextFormatFlags.VerticalCenter,
            LabelVerticalAlignment.Bottom => TextFormatFlags.Bottom,
            _ => TextFormatFlags.Top
        };
        // The clip to the element box is saved and restored around the draw, which keeps
        // overflowing text inside its element without affecting later elements.
        var state = graphics.Save();
        graphics.SetClip(rect, CombineMode.Intersect);
        TextRenderer.DrawText(graphics, value, font, rect, Color.Black, flags);
        graphics.Restore(state);
    }

    private static void DrawDataMatrix(Graphics graphics, Rectangle rect, LabelElement element, string value)
    {
        // A GS1 DataMatrix barcode type forces GS1 mode, whatever the element's own DataMatrixMode
        // is.
        var mode = element.BarcodeType == BarcodeType.Gs1DataMatrix
            ? DataMatrixEncodingMode.Gs1
            : element.DataMatrixMode;
        DataMatrixEcc200Renderer.Draw(graphics, rect, value, mode);
    }

    /// <summary>
    /// Not an encoding: fills cells inside a one-cell margin in a pattern that depends only on cell
    /// position and the value's length. The cell size is a ninth of the shorter side, at least 2
    /// px.
    /// </summary>
    private static void DrawQrCodePlaceholder(Graphics graphics, Rectangle rect, string value)
    {
        graphics.FillRectangle(Brushes.White, rect);
        graphics.DrawRectangle(Pens.Black, rect);
        var cell = Math.Max(2, Math.Min(rect.Width, rect.Height) / 9);
        for (var y = rect.Top + cell; y < rect.Bottom - cell; y += cell)
        {
            for (var x = rect.Left + cell; x < rect.Right - cell; x += cell)
            {
                if (((x - rect.Left) / cell + (y - rect.Top) / cell + value.Length) % 3 == 0)
                    graphics.FillRectangle(Brushes.Black, x, y, cell, cell);
            }
        }
    }

    private static void DrawBarcode(Graphics graphics, Rectangle rect, string value, bool humanReadable)
    {
        Code128PreviewRenderer.Draw(graphics, rect, value, humanReadable);
    }

    /// <summary>
    /// Shows the image's file name, or a fixed word when no path is set, instead of loading the
    /// image; the font is 5 to 10 px depending on the height.
    /// </summary>
    private static void DrawImagePlaceholder(Graphics graphics, Rectangle rect, LabelElement element)
    {
        graphics.FillRectangle(Brushes.White, rect);
        graphics.DrawRectangle(Pens.Black, rect);
        using var font = new Font("Segoe UI", Math.Max(5, Math.Min(10, rect.Height / 3)), FontStyle.Regular, GraphicsUnit.Pixel);
        TextRenderer.DrawText(graphics, string.IsNullOrWhiteSpace(element.ImagePath) ? "ICON" : System.IO.Path.GetFileName(element.ImagePath), font, rect, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Without a row, the literal text is shown. Any exception from the resolver is caught, and the
    /// literal text is shown instead, or the element id when that is null, so one failing field
    /// does not stop painting.
    /// </summary>
    private string ResolveValue(LabelElement element)
    {
        if (_row is null)
        {
            return element.LiteralText ?? string.Empty;
        }

        try
        {
            return LabelDataValueResolver.Resolve(_row, element);
        }
        catch
        {
            return element.LiteralText ?? element.Id;
        }
    }

    /// <summary>
    /// Searches visible elements from the highest ZIndex down, so the element drawn on top wins
    /// where elements overlap.
    /// </summary>
    private LabelElement? HitTest(Point point)
    {
        if (_template is null)
        {
            return null;
        }

        var labelRect = GetLabelRectangle();
        return _template.Elements
            .Where(x => x.Visible)
            .OrderByDescending(x => x.ZIndex)
            .FirstOrDefault(x => ElementRect(labelRect, x).Contains(point));
    }

    /// <summary>
    /// Corners are tested before edges, so where handles overlap on a tiny element the corner wins.
    /// </summary>
    private ResizeAnchor GetResizeAnchor(LabelElement element, Point point)
    {
        var rect = ElementRect(GetLabelRectangle(), element);
        foreach (var anchor in new[]
                 {
                     ResizeAnchor.NorthWest,
                     ResizeAnchor.NorthEast,
                     ResizeAnchor.SouthWest,
                     ResizeAnchor.SouthEast,
                     ResizeAnchor.West,
                     ResizeAnchor.East,
                     ResizeAnchor.North,
                     ResizeAnchor.South
                 })
        {
            if (ResizeHandleRect(rect, anchor).Contains(point))
            {
                return anchor;
            }
        }

        return ResizeAnchor.None;
    }

    /// <summary>
    /// Shows a resize cursor over a handle of the primary element, a move cursor over any element,
    /// and the default cursor elsewhere.
    /// </summary>
    private Cursor GetCursorForPoint(Point point)
    {
        var selected = SelectedElement;
        if (selected is not null)
        {
            var anchor = GetResizeAnchor(selected, point);
            if (anchor != ResizeAnchor.None)
            {
                return CursorForHandle(anchor);
            }
        }

        return HitTest(point) is null ? Cursors.Default : Cursors.SizeAll;
    }

    private static Cursor CursorForHandle(ResizeAnchor anchor)
    {
        return anchor switch
        {
            ResizeAnchor.North or ResizeAnchor.South => Cursors.SizeNS,
            ResizeAnchor.East or ResizeAnchor.West => Cursors.SizeWE,
            ResizeAnchor.NorthWest or ResizeAnchor.SouthEast => Cursors.SizeNWSE,
            ResizeAnchor.NorthEast or ResizeAnchor.SouthWest => Cursors.SizeNESW,
            _ => Cursors.Default
        };
    }

    /// <summary>
    /// Returns a square of ResizeHandlePixels centred on the anchor point, so half of each handle
    /// lies outside the element.
    /// </summary>
    private static Rectangle ResizeHandleRect(Rectangle rect, ResizeAnchor anchor)
    {
        const int halfHandle = ResizeHandlePixels / 2;
        var point = anchor switch
        {
            ResizeAnchor.North => new Point(rect.Left + rect.Width / 2, rect.Top),
            ResizeAnchor.South => new Point(rect.Left + rect.Width / 2, rect.Bottom),
            ResizeAnchor.East => new Point(rect.Right, rect.Top + rect.Height / 2),
            ResizeAnchor.West => new Point(rect.Left, rect.Top + rect.Height / 2),
            ResizeAnchor.NorthEast => new Point(rect.Right, rect.Top),
            ResizeAnchor.NorthWest => new Point(rect.Left, rect.Top),
            ResizeAnchor.SouthEast => new Point(rect.Right, rect.Bottom),
            ResizeAnchor.SouthWest => new Point(rect.Left, rect.Bottom),
            _ => new Point(rect.Right, rect.Bottom)
        };

        return new Rectangle(point.X - halfHandle, point.Y - halfHandle, ResizeHandlePixels, ResizeHandlePixels);
    }

    /// <summary>
    /// None means no handle; the other eight values match the handles drawn around the primary
    /// element.
    /// </summary>
    private enum ResizeAnchor
    {
        None,
        North,
        South,
        East,
        West,
        NorthEast,
        NorthWest,
        SouthEast,
        SouthWest
    }

    /// <summary>
    /// Math.Min then Math.Max, so a value outside the range lands on the nearer bound.
    /// </summary>
    private static decimal Clamp(decimal value, decimal min, decimal max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// Two decimals, midpoint away from zero: 12.345 becomes 12.35.
    /// </summary>
    private static decimal RoundMm(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Centres the message within a fixed 800 x 200 px area at the top-left, whatever the control's
    /// size.
    /// </summary>
    private static void DrawCenteredText(Graphics graphics, string text)
    {
        using var font = new Font("Segoe UI", 14f, FontStyle.Bold);
        TextRenderer.DrawText(graphics, text, font, new Rectangle(0, 0, 800, 200), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

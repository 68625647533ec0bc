/*
 * Backs the calibration dialog: it holds the dialog's controls and the owning MainForm, and
 * handles the dialog's events. The type combo picks Product or Box, and every action reads that
 * choice through GetSelectedLabelType. Loading copies the chosen template's offsets and size, plus
 * the profile's speed and darkness, into numeric controls. Saving clones the template with the
 * edited values and persists it through the owner. Test prints and the gap calibration command go
 * to the printer over TCP, and they share one busy flag so a click made while a send is pending is
 * ignored.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
using RalroRo.Printing.Zebra.Calibration;
using RalroRo.Printing.Zebra.Hardware;
using RalroRo.Printing.Zebra.Labels;
using RalroRo.Printing.Zebra.Models;
using RalroRo.Printing.Zebra.PrintEngine.Profiles;
using RalroRo.Printing.Zebra.Printing;
using RalroRo.Printing.Zebra.Startup;
using RalroRo.Printing.Zebra.Templates;
using RalroRo.Mes.Contracts;
using RalroRo.RusCodes;

namespace RalroRo.Printing.Zebra.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Its fields are public and filled by whoever builds the dialog; no method checks them for
    /// null, so an unset control throws NullReferenceException on first use.
    /// </summary>
    private sealed class CalibrationDialogState
    {
        public ComboBox typeCombo;
        public MainForm owner;
        public NumericUpDown xNumber;
        public NumericUpDown yNumber;
        public NumericUpDown labelTopNumber;
        public NumericUpDown widthNumber;
        public NumericUpDown heightNumber;
        public Form form;
        /// <summary>
        /// Checked and set before the first await and cleared in finally; handlers run on the UI
        /// thread, so the check and the set cannot interleave between two clicks.
        /// </summary>
        public bool calibrationCommandRunning;
        public TextBox ipText;
        public NumericUpDown portNumber;
        public ComboBox mediaCombo;

        internal LabelType GetSelectedLabelType()
        {
            // Only index 1 means Box; every other index, including -1 when nothing is selected,
            // falls back to Product.
            if (typeCombo.SelectedIndex != 1)
            {
                return LabelType.Product;
            }
            return LabelType.Box;
        }

        internal void LoadSelectedTemplate()
        {
            LabelTemplate template = GetSelectedLabelType() == LabelType.Product ? owner._productTemplate : owner._boxTemplate;
            // The profile is fetched before the template null check, but when the template is null
            // nothing is written, not even speed and darkness.
            ZebraLabelPrintProfile profile = owner.GetProfile(GetSelectedLabelType());
            if (template == null)
            {
                return;
            }

            // Each value goes through ClampDecimal with the control's own Minimum and Maximum,
            // because setting NumericUpDown.Value outside that range throws
            // ArgumentOutOfRangeException.
            xNumber.Value = ClampDecimal(template.GlobalOffsetXMm, xNumber.Minimum, xNumber.Maximum);
            yNumber.Value = ClampDecimal(template.GlobalOffsetYMm, yNumber.Minimum, yNumber.Maximum);
            labelTopNumber.Value = ClampDecimal(template.MediaLabelTopMm, labelTopNumber.Minimum, labelTopNumber.Maximum);
            widthNumber.Value = ClampDecimal(template.LabelWidthMm, widthNumber.Minimum, widthNumber.Maximum);
            heightNumber.Value = ClampDecimal(template.LabelHeightMm, heightNumber.Minimum, heightNumber.Maximum);
            if (profile != null)
            {
                // Speed and darkness live on the main form, not the dialog, so switching type here
                // also changes those main-form controls.
                owner._speedNumber.Value = ClampDecimal(profile.PrintSpeedIps, owner._speedNumber.Minimum, owner._speedNumber.Maximum);
                owner._darknessNumber.Value = ClampDecimal(profile.Darkness, owner._darknessNumber.Minimum, owner._darknessNumber.Maximum);
            }
        }

        internal void OnTypeChanged(object sender, EventArgs e)
        {
            // Reloading on every type change discards any unsaved edits in the numeric fields.
            LoadSelectedTemplate();
        }

        /// <summary>
        /// An async void handler, so every exception is caught inside; one escaping here would be
        /// rethrown on the UI context and could end the app.
        /// </summary>
        internal async void OnSaveProfileClick(object sender, EventArgs e)
        {
            try
            {
                LabelType labelType = GetSelectedLabelType();
                LabelTemplate template = labelType == LabelType.Product ? owner._productTemplate : owner._boxTemplate;
                if (template == null)
                {
                    return;
                }

                // Only width, height, the X/Y offsets and the label top come from the dialog;
                // every other argument is passed as null.
                LabelTemplate updated = template.Clone(
                    null,
                    null,
                    widthNumber.Value,
                    heightNumber.Value,
                    null,
                    xNumber.Value,
                    yNumber.Value,
                    null,
                    null,
                    labelTopNumber.Value,
                    null,
                    null,
                    null,
                    null);
                // Validation runs before any owner state changes, so an invalid template leaves
                // both stored templates untouched and only shows the error box.
                updated.Validate();
                // The surface showing this label gets the new template first: saving applies the
                // element panel, and the surface would otherwise hand its older copy back.
                if (owner._surface.Template?.LabelType == labelType && owner._surface.Row is not null) { owner._surface.SetTemplate(updated, owner._surface.Row); }
                // Saving a type also makes it the owner's active label type.
                if (labelType == LabelType.Product)
                {
                    owner._productTemplate = updated;
                    owner._activeLabelType = LabelType.Product;
                }
                else
                {
                    owner._boxTemplate = updated;
                    owner._activeLabelType = LabelType.Box;
                }

                owner.ApplyProfileSettingsToControls(labelType);
                owner.LoadFormatSettingsFromTemplate(updated);
                owner.SetPreviewButtonState(labelType);
                // The in-memory templates are already replaced here, so if this save throws, they
                // keep the update while the error box reports the failure.
                await owner.SaveTemplatesAsync().ConfigureAwait(true);
                MessageBox.Show(form, GetLabelTypeDisplay(labelType) + " profili kaydedildi.", "FAZ208", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(form, ex.Message, "Profil Kaydet", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        internal async Task SendCalibrationTestAsync(CalibrationTestPrintKind kind)
        {
            if (calibrationCommandRunning)
            {
                return;
            }

            calibrationCommandRunning = true;
            try
            {
                LabelType labelType = GetSelectedLabelType();
                // Falls back to 203 dpi when the combo has no selection or its item is not an int.
                int dpi = owner._dpiCombo.SelectedItem is int selectedDpi ? selectedDpi : 203;
                // The name joins the type's display text and the kind; a grid test on Box labels
                // becomes FAZ208_<Box display>_Grid. The IP text is trimmed before use.
                var profile = new PrinterCalibrationProfile(
                    $"FAZ208_{GetLabelTypeDisplay(labelType)}_{kind}",
                    ipText.Text.Trim(),
                    (int)portNumber.Value,
                    dpi,
                    widthNumber.Value,
                    heightNumber.Value,
                    xNumber.Value,
                    yNumber.Value,
                    labelTopNumber.Value,
                    100m,
                    (int)owner._darknessNumber.Value,
                    (int)owner._speedNumber.Value,
                    mediaCombo.Text,
                    "");
                // A failing Validate throws before any template is built or bytes are sent, and
                // the catch below shows its message.
                profile.Validate();

                LabelTemplate template = CalibrationTemplateApplier.Apply(CalibrationTestLabelFactory.CreateTemplate(kind, profile), profile);
                // The two Loaded kinds print the row currently loaded in the main form and capture
                // a source guard for it; Frame and Grid use a factory row with no guard.
                bool useLoadedRow = kind is CalibrationTestPrintKind.LoadedProduct or CalibrationTestPrintKind.LoadedBox;
                ILabelRow row = useLoadedRow ? owner.LoadedCalibrationRow(kind) : CalibrationTestLabelFactory.CreateRow(kind);
                Action sourceGuard = useLoadedRow ? owner.CaptureLoadedPrintSource(row) : null;
                if (useLoadedRow)
                {
                    // Binding the payload is needed only for real loaded rows, so factory rows
                    // skip it.
                    LoadedPrintSource.EnsureBoundPayload(template, row);
                }

                // The guard checks, right after Build and before the network send, that the loaded
                // job and file are still the ones the row was taken from. If Build throws, the check
                // is skipped.
                string zpl = CalibrationZplDecorator.Apply(owner._zplBuilder.Build(template, row), profile);
                sourceGuard?.Invoke();

                // With a default token the send cannot be cancelled from here, so the busy flag
                // stays set until it completes or fails.
                await owner._zebraPrinter.SendZplAsync(profile.PrinterIpAddress, profile.PrinterPort, zpl, ZebraTcpPrinterSettings.Default, default(CancellationToken)).ConfigureAwait(true);
                // The snapshot and log entry come only after a successful send; an exception skips
                // straight to the catch.
                owner.SaveCalibrationZplSnapshot(zpl, kind, profile);
                owner.Log($"FAZ346 kalibrasyon test baskısı gönderildi: {kind} | Baskı X/Y={profile.XOffsetMm}/{profile.YOffsetMm} | LabelTop={profile.LabelTopMm}");
            }
            catch (Exception ex)
            {
                owner.Log("Kalibrasyon test baskısı hatası: " + ex.Message);
                MessageBox.Show(form, ex.Message, "Kalibrasyon Test Baskısı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleared in finally so that a failed send does not leave every test and
                // calibration button ignored.
                calibrationCommandRunning = false;
            }
        }

        /// <summary>
        /// These four handlers differ only in the kind they pass, and all of them go through the
        /// shared busy flag.
        /// </summary>
        internal async void OnFrameTestClick(object sender, EventArgs e)
        {
            await SendCalibrationTestAsync(CalibrationTestPrintKind.Frame).ConfigureAwait(true);
        }

        internal async void OnGridTestClick(object sender, EventArgs e)
        {
            await SendCalibrationTestAsync(CalibrationTestPrintKind.Grid).ConfigureAwait(true);
        }

        internal async void OnLoadedProductTestClick(object sender, EventArgs e)
        {
            await SendCalibrationTestAsync(CalibrationTestPrintKind.LoadedProduct).ConfigureAwait(true);
        }

        internal async void OnLoadedBoxTestClick(object sender, EventArgs e)
        {
            await SendCalibrationTestAsync(CalibrationTestPrintKind.LoadedBox).ConfigureAwait(true);
        }

        internal async void OnGapCalibrateClick(object sender, EventArgs e)
        {
            // The same flag as the test prints, so a gap calibration cannot start while a test
            // print is pending, nor the reverse.
            if (calibrationCommandRunning)
            {
                return;
            }

            calibrationCommandRunning = true;
            try
            {
                // ^MNW selects gap/notch media sensing and ~JC then runs the media calibration;
                // the order matters because the calibration measures with the sensing mode set
                // just before it. ^CI28 is there because the raw TCP sender refuses any job without it.
                string zpl = "^XA\n^CI28\n^FX JT-ZEBRA-FAZ208-MEDIA-GAP-CALIBRATE-COMMAND^FS\n^MNW\n~JC\n^XZ\n";
                // The IP and port are read straight from the controls with no profile validation,
                // so an empty trimmed IP is passed to the sender as it is.
                await owner._zebraPrinter.SendZplAsync(ipText.Text.Trim(), (int)portNumber.Value, zpl, ZebraTcpPrinterSettings.Default, default(CancellationToken)).ConfigureAwait(true);
                // Logged only on success; a failure here shows a message box but, unlike test
                // print errors, writes nothing to the log.
                owner.Log("FAZ208 medya gap kalibrasyon komutu gönderildi (^MNW + ~JC). Ardından FEED ile her basışta 1 etiket ilerlediğini kontrol edin.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(form, ex.Message, "Gap Kalibre Komutu", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                calibrationCommandRunning = false;
            }
        }
    }
}

/*
 * Maps each label purpose to one of two printer slots. Product and box labels each have their own
 * slot, and both default to Printer1. Reading an unknown purpose returns Printer1, while setting
 * one throws.
 */
using System;

namespace RalroRo.Printing.Zebra.Hardware;

public sealed class PrinterRoutingSettings
{
    public PrinterDeviceSlot ProductPrinterSlot { get; set; } = PrinterDeviceSlot.Printer1;
    public PrinterDeviceSlot BoxPrinterSlot { get; set; } = PrinterDeviceSlot.Printer1;

    public PrinterDeviceSlot GetSlotForPurpose(PrinterDevicePurpose purpose) => purpose switch
    {
        PrinterDevicePurpose.ProductLabels => ProductPrinterSlot,
        PrinterDevicePurpose.BoxLabels => BoxPrinterSlot,
        _ => PrinterDeviceSlot.Printer1
    };

    public void SetSlotForPurpose(PrinterDevicePurpose purpose, PrinterDeviceSlot slot)
    {
        // Only Printer1 and Printer2 are accepted; any other enum value, including an undefined
        // cast number, throws before any property changes.
        if (slot is not (PrinterDeviceSlot.Printer1 or PrinterDeviceSlot.Printer2))
            throw new InvalidOperationException($"Geçersiz yazıcı slotu: {slot}");

        switch (purpose)
        {
            case PrinterDevicePurpose.ProductLabels:
                ProductPrinterSlot = slot;
                break;
            case PrinterDevicePurpose.BoxLabels:
                BoxPrinterSlot = slot;
                break;
            default:
                throw new InvalidOperationException($"Geçersiz yazıcı amacı: {purpose}");
        }
    }

    /// <summary>
    /// Repairs loaded settings instead of throwing: any slot other than Printer1 or Printer2 is
    /// reset to Printer1.
    /// </summary>
    public void Validate()
    {
        if (ProductPrinterSlot is not (PrinterDeviceSlot.Printer1 or PrinterDeviceSlot.Printer2))
            ProductPrinterSlot = PrinterDeviceSlot.Printer1;

        if (BoxPrinterSlot is not (PrinterDeviceSlot.Printer1 or PrinterDeviceSlot.Printer2))
            BoxPrinterSlot = PrinterDeviceSlot.Printer1;
    }
}

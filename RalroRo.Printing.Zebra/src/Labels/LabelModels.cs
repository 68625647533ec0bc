/*
 * Names the data fields a label can draw from and the two label types, product and box.
 */
using RalroRo.Printing.Zebra.Models;
using System.Text.Json.Serialization;

namespace RalroRo.Printing.Zebra.Labels;

public enum LabelDataField
{
    No = 1,
    ProductRawData = 2,
    BoxRawData = 3,
    ProductCode = 4,
    ProductionDate = 5,
    ExpireDate = 6,
    Status = 7,
    /// <summary>
    /// FullCode and BoxCode share the values of ProductRawData (2) and BoxRawData (3), so they
    /// compare equal.
    /// </summary>
    FullCode = ProductRawData,
    BoxCode = BoxRawData
}

public enum LabelType
{
    Product = 1,
    Box = 2
}

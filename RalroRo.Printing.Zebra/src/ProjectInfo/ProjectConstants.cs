/*
 * Holds fixed project-wide values: raw TCP print defaults, the template DPI, template folder and
 * file names, and two principle texts.
 */
namespace RalroRo.Printing.Zebra.ProjectInfo;

public static class ProjectConstants
{
    public const string ProjectName = "RalroRo.Printing.Zebra";
    public const string PrinterModel = "Etiket yazıcısı";
    public const string RawPrintProtocol = "TCP raw ZPL";
    /// <summary>
    /// 9100 is the port network printers commonly accept raw ZPL on.
    /// </summary>
    public const int DefaultRawTcpPort = 9100;
    /// <summary>
    /// Timeouts are in milliseconds: 3000 is three seconds to connect, and 5000 is five seconds to
    /// send.
    /// </summary>
    public const int DefaultTcpConnectTimeoutMilliseconds = 3000;
    public const int DefaultTcpSendTimeoutMilliseconds = 5000;
    public const int DefaultTemplateDpi = 203;
    public const string DefaultTemplateFolderName = "templates";
    public const string ProductTemplateName = "PRODUCT";
    public const string BoxTemplateName = "BOX";
    /// <summary>
    /// Each file name is its template name plus a .json extension.
    /// </summary>
    public const string ProductTemplateFileName = "PRODUCT.json";
    public const string BoxTemplateFileName = "BOX.json";
    public const string DynamicLabelSizePrinciple = "Etiket ölçüsü sabit değildir; aktif profil, aktif şablon veya kullanıcının En/Boy girişi esas alınır.";
    public const string SingleTemplateSourcePrinciple = "LabelTemplate.json tek kaynaktır; önizleme ve ZPL aynı modelden üretilir.";
}

namespace RalroRo.Printing.Zebra.Access;

/// <summary>
/// Role of a local account; a new account starts as Operator.
/// </summary>
public enum ApplicationRole
{
    Operator,
    Administrator
}

namespace RalroRo.Printing.Zebra.Contracts;

/// <summary>
/// Loads and saves label templates of type <typeparamref name="TTemplate"/> by file path.
/// </summary>
public interface ILabelTemplateRepository<TTemplate>
    where TTemplate : class
{
    Task<TTemplate> LoadAsync(string templatePath, CancellationToken cancellationToken = default);

    Task SaveAsync(string templatePath, TTemplate template, CancellationToken cancellationToken = default);
}

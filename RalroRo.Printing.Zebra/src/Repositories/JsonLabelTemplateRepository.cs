/*
 * Loads and saves label templates as JSON through AtomicFileWriter, with one options instance
 * shared by both directions. Loading checks that the file exists, deserializes it, rejects a null
 * result and runs Validate. Saving runs Validate before it writes. JSON, IO and access failures
 * are rewrapped as TemplateValidationException with the path in the message, so callers get those
 * problems as one exception type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRo.Printing.Zebra.Contracts;
using RalroRo.Printing.Zebra.Storage;
using RalroRo.Printing.Zebra.Templates;

namespace RalroRo.Printing.Zebra.Repositories;

public sealed class JsonLabelTemplateRepository : ILabelTemplateRepository<LabelTemplate>
{
    /// <summary>
    /// Built once and shared by LoadAsync and SaveAsync, so files written here use the same casing
    /// and enum format that reading expects.
    /// </summary>
    private static readonly JsonSerializerOptions Options = CreateOptions();

    public async Task<LabelTemplate> LoadAsync(string templatePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templatePath);

        // Gives a missing file its own message before any read is attempted.
        if (!File.Exists(templatePath))
        {
            throw new TemplateValidationException($"Template dosyası bulunamadı: {templatePath}");
        }

        try
        {
            LabelTemplate? template = await AtomicFileWriter.ReadJsonWithBackupAsync<LabelTemplate>(templatePath, Options, cancellationToken).ConfigureAwait(false);
            // A document whose content is the JSON literal null deserializes to null rather than
            // throwing, so that case is rejected here.
            if (template is null)
            {
                throw new TemplateValidationException($"Template okunamadı veya boş geldi: {templatePath}");
            }

            template.Validate();
            return template;
        }
        catch (JsonException ex)
        {
            // LineNumber and BytePositionInLine are nullable, so either one may print as empty
            // text.
            throw new TemplateValidationException($"Template JSON formatı bozuk: {templatePath}. Satır: {ex.LineNumber}, Byte: {ex.BytePositionInLine}. Hata: {ex.Message}", ex);
        }
        catch (TemplateValidationException)
        {
            // Passes the exceptions from the null check and from Validate through unchanged
            // instead of wrapping them a second time.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new TemplateValidationException($"Template dosyası okunamadı: {templatePath}. Hata: {ex.Message}", ex);
        }
    }

    public async Task SaveAsync(string templatePath, LabelTemplate template, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templatePath);
        ArgumentNullException.ThrowIfNull(template);
        // Validation runs outside the try block, so its exception is not wrapped as a save
        // failure.
        template.Validate();

        try
        {
            await AtomicFileWriter.WriteJsonAsync(templatePath, template, Options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // JsonException is caught here too, because serialization can fail on values it cannot
            // write.
            throw new TemplateValidationException($"Template dosyası kaydedilemedi: {templatePath}. Hata: {ex.Message}", ex);
        }
    }

    private static JsonSerializerOptions CreateOptions()
    {
        // Reads accept any property casing, comments and trailing commas. Writes use camelCase
        // names and indentation. Enums are written as camelCase strings, and reading still accepts
        // numeric enum values.
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };
    }
}

/*
 * Picks the first license-state JSON file, from the candidate paths, whose product role fits the
 * expected one. Otherwise it reports either that no state exists (null) or that a read failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RalroRo.Licensing.Core;

public static class LicenseStateDocumentReader
{
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
	{
		PropertyNameCaseInsensitive = true
	};

	public static LicenseStateDocument? Read(string expectedProductRole, params string[] candidatePaths)
	{
		bool observedCandidate = false;
		foreach (string path in candidatePaths
			.Where(candidate => !string.IsNullOrWhiteSpace(candidate))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Where(File.Exists))
		{
			observedCandidate = true;
			try
			{
				LicenseStateDocument? document = JsonSerializer.Deserialize<LicenseStateDocument>(File.ReadAllText(path), JsonOptions);
				if (document != null
					&& (string.IsNullOrWhiteSpace(expectedProductRole)
						|| string.IsNullOrWhiteSpace(document.ProductRole)
						|| string.Equals(document.ProductRole, expectedProductRole, StringComparison.OrdinalIgnoreCase)))
				{
					return document;
				}
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
				|| ex is JsonException)
			{
			}
		}

		// Returns a placeholder marked ClockTamperSuspected when at least one file existed but
		// none was accepted, for example malformed JSON or a role mismatch. Returns null only when
		// no candidate file existed at all.
		return observedCandidate
			? new LicenseStateDocument
			{
				ProductRole = expectedProductRole?.Trim() ?? string.Empty,
				ClockTamperSuspected = true,
				LastImportStatus = "StateReadOrRoleValidationFailed"
			}
			: null;
	}
}

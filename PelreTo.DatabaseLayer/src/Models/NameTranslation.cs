/*
 * Stores Arabic-to-English name pairs in the main SQLite database and translates Arabic full names
 * word by word. Uploads write rows through Dapper and then drop the in-memory lookup. The next
 * lookup reloads the whole table into a case-insensitive dictionary keyed by the trimmed Arabic
 * name. TranslateToEnglishName sits on top of GetEnTranslation and joins a specific prefix word
 * with the word after it. All cache reads, loads and resets go through one static lock, so the
 * dictionary is never seen half-built.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelreTo.DatabaseLayer.Models;

public class NameTranslation
{
    public long ID { get; set; }
    public string? EnglishName { get; set; }
    public string? ArabicName { get; set; }
    /// <summary>
    /// Guards _translationCache in LoadCache, ClearCache and GetEnTranslation; a null cache means
    /// "load on next lookup".
    /// </summary>
    private static readonly object _cacheLock = new();

    // USE data list
    public static void UploadDataList(List<NameTranslation> data)
    {
        using var conn = Helpers.Database.GetSqLiteConnection();
        conn.Open();

        // Set busy timeout for concurrency
        conn.Execute("PRAGMA busy_timeout = 30000;");

        // One transaction spans every chunk, so either all rows are committed or, after a
        // rollback, none are; OR IGNORE skips rows that would break a table constraint rather than
        // aborting.
        using var transaction = conn.BeginTransaction();
        try
        {
            const int chunkSize = 5000;
            // Example: 12001 rows give chunks at i = 0, 5000 and 10000, holding 5000, 5000 and
            // 2001 rows.
            for (int i = 0; i < data.Count; i += chunkSize)
            {
                var chunk = data.Skip(i).Take(chunkSize).ToList();
                conn.Execute(@"insert OR IGNORE INTO NameTranslation(EnglishName, ArabicName) values(@EnglishName, @ArabicName)", chunk, transaction);
            }
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }

        // Reached only after a successful commit; on failure the exception is rethrown and the
        // cache is left as it was.
        ClearCache(); // Clear cache after data update
    }

    // Async batch insert
    public static async Task UploadDataListAsync(SqliteConnection conn, List<NameTranslation> data)
    {
        // Null or empty input is a silent no-op. The caller owns the connection, and no
        // transaction is opened here.
        if (conn == null || data == null || data.Count == 0)
        {
            return;
        }

        try
        {
            await conn.ExecuteAsync(@"insert OR IGNORE INTO NameTranslation(EnglishName, ArabicName) values(@EnglishName, @ArabicName)", data);
            ClearCache();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Arabic name (trimmed) to English name (trimmed, or empty when stored as null); null until
    /// first loaded.
    /// </summary>
    private static Dictionary<string, string>? _translationCache;

    public static void LoadCache()
    {
        lock (_cacheLock)
        {
            // Load happens once; later calls return until ClearCache sets the field back to null.
            if (_translationCache != null)
            {
                return; 
            }

            try
            {
                using var conn = Helpers.Database.GetSqLiteConnection();
                conn.Open();

                var data = conn.Query<NameTranslation>(@"SELECT EnglishName, ArabicName FROM NameTranslation");

                _translationCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in data)
                {
                    if (!string.IsNullOrWhiteSpace(item.ArabicName))
                    {
                        // Duplicate Arabic keys, including ones differing only in case, overwrite
                        // earlier rows, so the last row read wins.
                        _translationCache[item.ArabicName.Trim()] = item.EnglishName?.Trim() ?? string.Empty;
                    }
                }
            }
            catch (Exception )
            {
                // A failed load caches an empty dictionary, so every lookup returns empty until
                // ClearCache is called.
                _translationCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    public static void ClearCache()
    {
        lock (_cacheLock)
        {
            _translationCache = null;
        }
    }

    /// <summary>
    /// Returns the English name for a trimmed Arabic name, or empty when the input is blank or not
    /// in the table.
    /// </summary>
    public static string GetEnTranslation(string arabicName)
    {
        if (string.IsNullOrWhiteSpace(arabicName))
        {
            return string.Empty;
        }

        lock (_cacheLock)
        {
            if (_translationCache == null)
            {
                // LoadCache takes the same lock again; this works because Monitor locks are
                // re-entrant for the owning thread.
                LoadCache();
            }

            var normalized = arabicName.Trim();
            return _translationCache!.TryGetValue(normalized, out var result) ? result : string.Empty;
        }
    }

    /**
     * Translates Arabic name to English name.
     * With cache
     */
    public static string TranslateToEnglishName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        { return string.Empty; }
        try
        {
            // Splits on single spaces and drops empty pieces, so runs of spaces collapse.
            var words = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

            var result = new System.Text.StringBuilder();

            for (int i = 0; i < words.Length; i++)
            {
                var word = words[i].Trim();

                // The prefix word is merged with the next word only when a next word exists; as
                // the last word it goes to the plain branch.
                if (word == "عبد" && i + 1 < words.Length)
                {
                    var abdTrans = GetEnTranslation(word);
                    var nextWord = words[i + 1].Trim();
                    var nextTrans = GetEnTranslation(nextWord);

                    // Both parts must translate. Example: prefix "Ab" and next word "CdE" give
                    // "Abcde", because the second part is fully lower-cased and appended with no
                    // space.
                    if (!string.IsNullOrEmpty(abdTrans) && !string.IsNullOrEmpty(nextTrans))
                    {
                        result.Append(abdTrans);
                        result.Append(char.ToLower(nextTrans[0]));
                        if (nextTrans.Length > 1)
                        {
                            result.Append(nextTrans.Substring(1).ToLower());
                        }
                        result.Append(' ');
                    }
                    else
                    {
                        result.Append(word).Append(' ');
                        result.Append(nextWord).Append(' ');
                    }
                    // Consumes the following word so it is not translated a second time.
                    i++; // skip next word
                }
                else
                {
                    var translated = GetEnTranslation(word);
                    if (!string.IsNullOrEmpty(translated))
                    {
                        result.Append(translated).Append(' ');
                    }
                    else
                    {
                        // Untranslated words are kept in their original form, so the output can
                        // mix both scripts.
                        result.Append(word).Append(' ');
                    }
                }
            }

            return result.ToString().Trim();
        }
        catch (Exception )
        {
            // Any exception returns the input unchanged rather than a partial translation.
            return name;
        }
    }
}

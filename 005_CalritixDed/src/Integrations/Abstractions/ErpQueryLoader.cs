/*
 * Loads a named ERP SQL query from a file laid out by ERP type and query id, and returns the text
 * together with both keys.
 */
namespace Calritix.Ded.Integrations.Abstractions;

public sealed record ErpQueryDefinition(string ErpType, string QueryId, string Sql);

/// <summary>
/// ERP sorgularını {baseDirectory}/ErpQueries/{erpType}/{queryId}.sql dosyalarından okur.
/// </summary>
public static class ErpQueryLoader
{
    public static ErpQueryDefinition Load(string erpType, string queryId, string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, "ErpQueries", erpType, queryId + ".sql");
        // A missing file throws FileNotFoundException naming the ERP, the query and the full path,
        // instead of returning null.
        if (!File.Exists(path))
            throw new FileNotFoundException($"ERP sorgu dosyası bulunamadı (ERP: {erpType}, sorgu: {queryId}): {path}", path);

        return new ErpQueryDefinition(erpType, queryId, File.ReadAllText(path));
    }
}

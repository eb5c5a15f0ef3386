using System.Text.Json;

namespace System.Web.Script.Serialization;

public class JavaScriptSerializer
{
    private static readonly JsonSerializerOptions s_options = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };
    private int m_maxJsonLength = 32 * 1024 * 1024;
    public int MaxJsonLength { get => m_maxJsonLength; set => m_maxJsonLength = value; }

    public string Serialize(object? value) => JsonSerializer.Serialize(value, s_options);
    public T? Deserialize<T>(string text)
    {
        if (text.Length > MaxJsonLength) throw new InvalidDataException(Localization.StringTable.B());
        return JsonSerializer.Deserialize<T>(text, s_options);
    }
}

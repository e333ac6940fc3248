using System;
using System.Data;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyriVia.Models.Funcoes;

public static class Utils
{
    public static string urlBaseApi => SyriVia.Utils.pathNovoApi;

    /// <summary>
    /// Converte um valor vindo do banco para <typeparamref name="T"/>. Retorna <paramref name="defaultValue"/>
    /// quando o valor é nulo/<see cref="DBNull"/> ou a conversão falha. Trata <see cref="Guid"/> (inclusive
    /// a partir de texto), enums via <see cref="Enum.ToObject(Type, object)"/> e os demais tipos via
    /// <see cref="Convert.ChangeType(object, Type)"/>.
    /// </summary>
    public static T GetValue<T>(object value, T defaultValue)
    {
        try
        {
            var targetType = typeof(T);
            // Unwraps Nullable<T> so Convert.ChangeType gets the underlying type, e.g. int for
            // int?.
            targetType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (value == null || value == DBNull.Value)
                return defaultValue;

            if (targetType == typeof(Guid))
            {
                switch (value)
                {
                    case Guid g:
                        return (T)(object)g;
                    // Text that does not parse falls through to Convert.ChangeType, which throws
                    // and so returns defaultValue.
                    case object o when Guid.TryParse(o.ToString(), out Guid parsed):
                        return (T)(object)parsed;
                }
            }

            // Enum.ToObject accepts the numeric column value; a string name makes it throw and the
            // default is returned.
            if (targetType.IsEnum)
                return (T)Enum.ToObject(targetType, value);

            return (T)Convert.ChangeType(value, targetType);
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>Indica se o leitor de dados expõe a coluna informada (comparação sem diferenciar maiúsculas).</summary>
    public static bool HasColumn(IDataRecord record, string columnName)
    {
        if (record == null || string.IsNullOrWhiteSpace(columnName)) return false;
        for (int i = 0; i < record.FieldCount; i++)
            if (string.Equals(record.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Lê uma coluna pelo nome convertendo com <see cref="GetValue{T}(object,T)"/>. Retorna
    /// <paramref name="defaultValue"/> quando a coluna não existe ou o valor é nulo/incompatível.
    /// </summary>
    public static T GetValue<T>(IDataRecord record, string columnName, T defaultValue)
    {
        // The column check lets the same reader code run against queries that omit the column.
        if (!HasColumn(record, columnName)) return defaultValue;
        return GetValue(record[columnName], defaultValue);
    }

    /// <summary>Calcula a data de expiração em horário de Brasília partindo de uma data de criação em UTC.</summary>
    public static DateTime ObterDataExpiracaoBrasilia(DateTime dataCriacaoUtc, int expiracaoSegundos)
    {
        // An Unspecified or Local time is relabelled as UTC without shifting its clock value.
        DateTime utc = dataCriacaoUtc.Kind == DateTimeKind.Utc
            ? dataCriacaoUtc
            : DateTime.SpecifyKind(dataCriacaoUtc, DateTimeKind.Utc);

        var expiracaoUtc = utc.AddSeconds(expiracaoSegundos);
        var brasiliaTimeZone = GetBrazilTimeZone();

        return TimeZoneInfo.ConvertTimeFromUtc(expiracaoUtc, brasiliaTimeZone);
    }

    /// <summary>
    /// The Windows zone id is tried first; where it is unknown the IANA id is used. If neither
    /// exists the exception reaches the caller.
    /// </summary>
    internal static TimeZoneInfo GetBrazilTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time");
        }
        catch (TimeZoneNotFoundException)
        {
            // Linux/Unix (Debian/Ubuntu/Alpine)
            return TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo");
        }
    }

}

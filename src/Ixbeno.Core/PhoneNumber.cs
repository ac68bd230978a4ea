using System.Text.RegularExpressions;

namespace Ixbeno.Core;

public static class PhoneNumber
{
    /// <summary>The number to dial: spaces, dashes, dots and brackets removed; an extension, a
    /// service code or an international number.</summary>
    public static string Require(string? text)
    {
        var number = Regex.Replace(text ?? "", @"[\s\-.()]", "");
        if (number.Length == 0) throw new InvalidOperationException("Escreve o número a ligar.");
        if (!Regex.IsMatch(number, @"^(\+?\d{2,15}|[\d*#]{2,15})$")) throw new InvalidOperationException("O número " + text!.Trim() + " não é válido.");
        return number;
    }
}

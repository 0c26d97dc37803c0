namespace DalnoRo.Nucleo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

/// <summary>Acha a placa de video pelo vendor ID (VEN_xxxx), nao pelo nome do adaptador.</summary>
public static class EncoderDaPlaca
{
    /// <summary>Monta o token "VEN_xxxx" de um vendor ID (4 digitos hexa).</summary>
    public static string Ven(uint vendorId) => "VEN_" + vendorId.ToString("X4");

    /// <summary>Indice do primeiro adaptador cujo vendor bate com vendorId (ex.: 10DE = NVIDIA,
    /// 1002 = AMD); -1 se nenhum bate ou se nao ha lista.</summary>
    public static int Escolher(IReadOnlyList<string?> vendors, uint vendorId)
    {
        // A vendorId of 0 never matches.
        if (vendors is null || vendorId == 0) return -1;
        for (int i = 0; i < vendors.Count; i++)
            if (BateVendor(vendors[i], vendorId)) return i;
        return -1;
    }

    private static bool BateVendor(string? v, uint vendorId)
    {
        // Aceita "VEN_10DE" ou so "10DE", com ou sem zeros a esquerda; compara so o numero.
        if (string.IsNullOrWhiteSpace(v)) return false;
        v = v.Trim();
        if (v.StartsWith("VEN_", StringComparison.OrdinalIgnoreCase)) v = v[4..];   // tira o prefixo
        // Leading zeros are trimmed on both sides: "VEN_00001002" and "1002" both match 0x1002.
        return v.TrimStart('0').Equals(vendorId.ToString("X").TrimStart('0'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Monta a lista dos adaptadores para o log: "nome (VEN_xxxx)". Sem vendor, fica so o nome.</summary>
    public static string Listar(IReadOnlyList<string> nomes, IReadOnlyList<string?>? vendors)
    {
        if (nomes is null || nomes.Count == 0) return "nenhum";
        var partes = new string[nomes.Count];
        for (int i = 0; i < nomes.Count; i++)
        {
            // When vendors is shorter than nomes, the extra adapters show only their name.
            var v = (vendors is not null && i < vendors.Count) ? vendors[i] : null;
            partes[i] = string.IsNullOrWhiteSpace(v) ? nomes[i] : nomes[i] + " (" + v.Trim() + ")";
        }
        return string.Join(", ", partes);
    }
}

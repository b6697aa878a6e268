using ZalneVo.Core.Models;

namespace ZalneVo.Core.Protocols.ASTM.Services;

/// <summary>
/// Resuelve sufijos compuestos en números de muestra ASTM.
///
/// El Architect codifica el tipo de muestra y prioridad directamente en el número:
///   Base 12345 + Sufijo EDTA   → "12345EDTA"
///   Base 00987 + Sufijo URGENTE → "00987URGENTE"
///
/// Algoritmo de detección:
///   1. Recibe el número completo de muestra del analizador (ej: "12345EDTA")
///   2. Busca en las homologaciones los sufijos conocidos de la instancia
///   3. La clave es: sampleId.EndsWith(knownSuffix, OrdinalIgnoreCase)
///   4. Extrae la base por la posición del sufijo: sampleId[..^suffix.Length]
///      NO usa IndexOf — sufijos cortos como "S" pueden aparecer dentro de la base
///      (ej: "123452EDTA" + "S" → IndexOf('S')=6 partiría mal; EndsWith ancla correctamente)
///   5. Base y sufijo quedan separados para los demás procesos
///
/// La detección es OrdinalIgnoreCase porque los analizadores envían en mayúsculas
/// y los sufijos en las homologaciones pueden estar en minúsculas o mixto.
///
/// Ejemplos:
///   "12345EDTA"  + ["EDTA","SUERO","URGENTE"] → base "12345",  sufijo "EDTA"
///   "12345edta"  + ["EDTA","SUERO","URGENTE"] → base "12345",  sufijo "EDTA" (case ignore)
///   "12345"      + ["EDTA","SUERO","URGENTE"] → base "12345",  sin sufijo
///   "123452EDTA" + ["S","EDTA","SUERO"]       → base "123452", sufijo "EDTA" ("S" no matchea, IndexOf('S') habría partido mal)
/// </summary>
public class SuffixResolver
{
    /// <summary>
    /// Dado el sampleId crudo del analizador y las homologaciones de la instancia,
    /// determina la muestra base y el sufijo detectado.
    /// </summary>
    public SuffixResolution Resolve(
        string sampleId,
        List<HomologationEntry> homologations)
    {
        // Null, empty or blank ids come back unchanged as the base, with no suffix, so callers
        // always receive a resolution object.
        if (string.IsNullOrWhiteSpace(sampleId))
            return new SuffixResolution { BaseSampleId = sampleId };

        // SampleTypes: solo entradas con HasSuffix=true y Suffix no vacío
        // Ordena por longitud descendente para que "ESTUDIO_ESP" se evalúe
        // antes que "SUERO" si ambos podrían matchear (no debería pasar con EndsWith,
        // pero es una garantía adicional)
        var knownSuffixes = homologations
            .Where(h => h.HasSuffix && !string.IsNullOrWhiteSpace(h.Suffix))
            .Select(h => h.Suffix)
            .Distinct()
            .OrderByDescending(s => s.Length)
            .ToList();

        // With no suffix-bearing homologations, every sample id is taken whole as its own base.
        if (!knownSuffixes.Any())
            return new SuffixResolution { BaseSampleId = sampleId };

        // The longest suffixes are tried first, so when one known suffix ends with another, the
        // longer one wins. With "SUERO" and "O", "12345SUERO" yields base "12345", not
        // "12345SUER".
        foreach (var suffix in knownSuffixes)
        {
            // EndsWith es la única forma segura:
            // No confunde "S" dentro de "12345" con un sufijo inválido.
            if (sampleId.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // The base is cut by the length of the configured suffix, which works because the
                // OrdinalIgnoreCase match spans exactly that many characters. An id made only of
                // the suffix, such as "EDTA", yields an empty base.
                var baseSampleId = sampleId[..^suffix.Length];
                // The suffix is reported as written in the homologation, not as the analyzer sent
                // it. "12345edta" reports "EDTA" when that is how it is configured.
                return new SuffixResolution
                {
                    BaseSampleId   = baseSampleId,
                    DetectedSuffix = suffix
                };
            }
        }

        // No known suffix closes the id, so it is returned whole with no suffix.
        return new SuffixResolution { BaseSampleId = sampleId };
    }

    /// <summary>
    /// Filtra la lista de homologaciones según el sufijo detectado.
    /// Si hay sufijo: solo devuelve las pruebas exclusivas del sufijo.
    /// Si no hay sufijo: devuelve solo las pruebas sin sufijo (HasSuffix=false).
    /// </summary>
    public List<HomologationEntry> FilterBySuffix(
        List<HomologationEntry> homologations,
        SuffixResolution resolution)
    {
        // A suffix with no tests of its own falls back to the no-suffix tests. The caller
        // therefore never gets an empty list just because that suffix has nothing configured.
        if (resolution.HasSuffix)
        {
            // Muestra con sufijo: retorna solo las pruebas de ese sufijo
            var withSuffix = homologations
                .Where(h => h.HasSuffix &&
                            string.Equals(h.Suffix, resolution.DetectedSuffix,
                                         StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Si el sufijo no tiene pruebas configuradas, devolver solo las base
            return withSuffix.Any()
                ? withSuffix
                : homologations.Where(h => !h.HasSuffix).ToList();
        }

        // Muestra sin sufijo: solo las pruebas sin sufijo
        return homologations.Where(h => !h.HasSuffix).ToList();
    }
}

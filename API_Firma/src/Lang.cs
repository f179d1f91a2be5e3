/*
 * Translation is a plain dictionary lookup keyed by the English sentence, so a caller's text must
 * match an entry exactly, punctuation included, to be shown in Spanish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// Texts shown to the user: Spanish under a Spanish UI culture, the English key otherwise.
    /// </summary>
    public static class Lang
    {
        private static readonly Dictionary<String, String> es = new Dictionary<String, String>
        {
            { "Problem on file access", "Problema al acceder al archivo" },
            { "Certified PDF. These documents can't be modified.", "PDF certificado. Estos documentos no se pueden modificar." },
            { "PDF with Usage Rights cannot be modified.", "Un PDF con derechos de uso no se puede modificar." },
            { "Signed by", "Firmado por" },
            { "Reason", "Motivo" },
            { "Location", "Lugar" },
            { "Date and Time", "Fecha y hora" },
            { "Signature buffer not big enough.", "El espacio reservado para la firma no es suficiente." },
            { "Output file name is too long. It can't be opened.", "El nombre del archivo de salida es demasiado largo. No se puede abrir." },
            { "Invalid PDF password.", "Contraseña del PDF no válida." },
            { "Protected PDF failure.", "Error: PDF protegido." },
            { "Failure accessing to digital certificate. If you are using a SmartCard, ensure it's well connected.", "Error al acceder al certificado digital. Si usa una tarjeta inteligente, compruebe que está bien conectada." }
        };

        public static String getString(String key)
        {
            String text;
            // TwoLetterISOLanguageName is es for every Spanish culture, such as es-ES or es-MX, so
            // all of them use the table; a key missing from it falls through.
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" && es.TryGetValue(key, out text))
            {
                return text;
            }
            // Returning the key means an untranslated text still reads as English rather than
            // failing.
            return key;
        }
    }
}

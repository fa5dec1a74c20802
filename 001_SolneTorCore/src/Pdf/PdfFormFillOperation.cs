/*
 * Fills AcroForm fields in a PDF and returns the saved bytes. It first requires at least one text
 * or checkbox entry, then opens the input for modification and sets every named text field before
 * every named checkbox. Any unknown name, or a field of the wrong kind, throws an invalid-input
 * error before saving, so a partly filled document is never returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Pdf;

public static class PdfFormFillOperation
{
    public static PdfFormFillResult Execute(FileInput input, PdfFormFillOptions options)
    {
        if (input == null)
            throw new SolneTorException(ErrorCodes.InvalidInput, Strings.General.MissingInput);

        // A null options object or null map becomes an empty map. For example, options carrying
        // only CheckboxFields still passes the check below, while null options fail it.
        IReadOnlyDictionary<string, string> textFields = options?.TextFields ?? new Dictionary<string, string>();
        IReadOnlyDictionary<string, bool> cbFields = options?.CheckboxFields ?? new Dictionary<string, bool>();
        if (textFields.Count == 0 && cbFields.Count == 0)
            throw new SolneTorException(ErrorCodes.InvalidInput, Strings.FormFill.NoFieldsSpecified);

        var document = PdfOpenHelper.OpenForModify(input.Content, null);
        PdfAcroForm acroForm = PdfFormHelper.GetSupportedAcroFormOrThrow(document);

        foreach (KeyValuePair<string, string> kvp in textFields)
        {
            // FindField throws for an unknown name. The as-cast turns an existing field of another
            // kind, such as a checkbox, into null, which raises the not-a-text-field error.
            var tf = FindField(acroForm, kvp.Key) as PdfTextField;
            if (tf == null)
                throw new SolneTorException(ErrorCodes.InvalidInput, Strings.FormFill.FieldPrefix + kvp.Key + Strings.FormFill.NotTextField);
            tf.Text = kvp.Value;
        }

        foreach (KeyValuePair<string, bool> kvp in cbFields)
        {
            // This has the same two-stage check as the text loop. A text field named here yields
            // null and the not-a-checkbox error.
            var cb = FindField(acroForm, kvp.Key) as PdfCheckBoxField;
            if (cb == null)
                throw new SolneTorException(ErrorCodes.InvalidInput, Strings.FormFill.FieldPrefix + kvp.Key + Strings.FormFill.NotCheckboxField);
            cb.Checked = kvp.Value;
        }

        // Required for form field values to render in viewers
        acroForm.Elements.SetBoolean(PdfAcroForm.Keys.NeedAppearances, true);

        using var ms = new MemoryStream();
        // The false argument leaves ms open, so ToArray reads the finished bytes, and the using
        // declaration disposes ms afterwards.
        document.Save(ms, false);
        return new PdfFormFillResult(ms.ToArray());
    }

    private static PdfAcroField FindField(PdfAcroForm acroForm, string name)
    {
        // Checking Names first gives an unknown name the not-found error instead of depending on
        // what the indexer does with it.
        if (!System.Linq.Enumerable.Contains(acroForm.Fields.Names, name))
            throw new SolneTorException(ErrorCodes.InvalidInput, Strings.FormFill.FieldPrefix + name + Strings.FormFill.WasNotFound);
        // The null-coalescing throw also reports not-found if the indexer returns null for a
        // listed name.
        return acroForm.Fields[name] ?? throw new SolneTorException(ErrorCodes.InvalidInput, Strings.FormFill.FieldPrefix + name + Strings.FormFill.WasNotFound);
    }
}

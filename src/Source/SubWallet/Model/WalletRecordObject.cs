/*
 * Implements a wallet record whose extra columns come from its folder's schema: it builds preview
 * items, sets the default icon, copies and searches values, and imports CSV rows column by column.
 * Every method fetches the schema from the folder first and does little or nothing when it is
 * null. Values are read and written through the base indexer, so each assignment goes through
 * _Update, which refreshes the update stamp and saves the table unless BeginUpdate is active or
 * the object is not in a collection.
 */
using System;
using System.Collections;
using Galvira.Csv;


namespace Galvira.SubWallet.Model
{
    // ========================================================================
    // WalletRecordObject - a wallet object that contains schema-specific data
    // ========================================================================

    /// <summary>
    /// A WalletRecordObject represents a record in a WalletRecordFolder.
    /// </summary>

    public class WalletRecordObject : WalletObject
    {
        internal WalletRecordObject(WalletRecordFolder aFolder)
            : base(aFolder, WalletObjectType.Record)
        {
        }


        // ============================================================
        // Preview support
        // ============================================================

        public override WalletPreviewItem[] GetPreviewItems()
        {
            // Returns null rather than an empty array when there is no schema, which makes
            // ExportHTML write no table at all.
            WalletSchema aSchema = this.Folder.GetSchema();
            if (aSchema == null)
            {
                return (null);
            }

            ArrayList aList = new ArrayList(aSchema.Fields.Count);
            // Items follow the schema's field order; fields without a column name and columns with
            // empty values are skipped.
            foreach (WalletSchemaField aField in aSchema.Fields)
            {
                // a schema field does not always have a column
                if (aField.ColName == null || aField.ColName == "")
                {
                    continue;
                }

                // nothing to display if there is no value
                string sValue = this[aField.ColName];
                if (sValue == null || sValue == "")
                {
                    continue;
                }

                // format data depending on type
                if (aField.Type == WalletFieldType.Date)
                {
                    // Substring throws for values shorter than 10 characters, and the catch then
                    // leaves the raw value, as happens when the parse fails. Only the first 10
                    // characters count, so 2013-01-07T08:00 is shown as the local short date for
                    // January 7.
                    try
                    {
                        // dates are stored as ISO 8601, e.g. 2013-01-07

                        System.DateTime aDate;
                        if (System.DateTime.TryParseExact(sValue.Substring(0, 10), "yyyy-MM-dd", null,
                            System.Globalization.DateTimeStyles.AssumeLocal, out aDate))
                        {
                            sValue = aDate.ToShortDateString();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // exclude the listed internal fields from the preview
                if (Array.IndexOf(new string[] { "UsernameId", "PasswordId", "Autofill", "AutofillEnabled" }, aField.ColName) != -1)
                {
                    continue;
                }

                // The internal columns are excluded after date formatting, so their values never
                // reach the preview or the HTML export.
                WalletPreviewItem aItem = new WalletPreviewItem();
                aItem.Label = aField.Caption;
                aItem.Value = sValue;
                aItem.Type = aField.Type;
                aItem.Id = aField.ColName;

                aList.Add(aItem);
            }
            return ((WalletPreviewItem[])aList.ToArray(typeof(WalletPreviewItem)));
        }


        // ============================================================
        // Implementation of WalletObject virtual members
        // ============================================================

        internal override void OnInitDefault()
        {
            WalletSchema aSchema = this.Folder.GetSchema();
            if (aSchema == null)
            {
                return;
            }
            // Goes through the IconName setter, so this also marks the object dirty and may save
            // the table.
            this.IconName = aSchema.RecordIconName;
        }

        internal override bool OnCopyHere(WalletObject aFromObject)
        {
            WalletSchema aSchema = this.Folder.GetSchema();
            if (aSchema == null)
            {
                return (false);
            }

            // Copies schema columns only; Name, IconName and Notes are not copied here. Each
            // assignment calls _Update, so without BeginUpdate the table is saved once per field.
            foreach (WalletSchemaField aField in aSchema.Fields)
            {
                if (aField.Type != WalletFieldType.SubHeader)
                {
                    string sColName = aField.ColName;
                    this[sColName] = aFromObject[sColName];
                }
            }

            return (true);
        }

        internal override bool OnMatchSearchPattern(string sSearchPattern)
        {
            WalletSchema aSchema = this.Folder.GetSchema();
            if (aSchema == null)
            {
                return (false);
            }

            foreach (WalletSchemaField aField in aSchema.Fields)
            {
                if (aField.Type != WalletFieldType.SubHeader)
                {
                    // Stops at the first matching column; subheaders are skipped, and the built-in
                    // Name and Notes columns are not tested by this method.
                    if (WalletModel.MatchSearchPattern(this[aField.ColName], sSearchPattern))
                    {
                        return (true);
                    }
                }
            }

            return (false);
        }


        // ============================================================
        // Import
        // ============================================================

        // imports a row from a CSV file

        internal void ImportCsv(CsvRecord aCsvRecord, IDictionary aMapping)
        {
            // The built-in columns are imported before the schema check, so a folder without a
            // schema still receives name, icon and notes.
            _ImportColumnValue(WalletObject.COLNAME_ICONNAME, aCsvRecord, aMapping);
            _ImportColumnValue(WalletObject.COLNAME_NAME, aCsvRecord, aMapping);
            _ImportColumnValue(WalletObject.COLNAME_NOTES, aCsvRecord, aMapping);

            WalletSchema aSchema = this.Folder.GetSchema();
            if (aSchema == null)
            {
                return;
            }

            foreach (WalletSchemaField aField in aSchema.Fields)
            {
                if (aField.ColName != null && aField.ColName != "")
                {
                    _ImportColumnValue(aField.ColName, aCsvRecord, aMapping);
                }
            }
        }

        private void _ImportColumnValue(string sColName, CsvRecord aCsvRecord, IDictionary aMapping)
        {
            string sValue = null;
            // Without a mapping the CSV record is read by the wallet column name; with one, the
            // mapping gives the CSV column index for each wallet column name, e.g. Name mapped to
            // 2 reads aCsvRecord[2].
            if (aMapping == null)
            {
                sValue = aCsvRecord[sColName];
            }
            else
            {
                object aMappingObject = aMapping[sColName];
                int nCsvColIndex = (aMappingObject != null) ? (int)aMappingObject : -1;
                // A missing mapping entry or an index outside the CSV record leaves sValue null,
                // so the column keeps its existing value.
                if (nCsvColIndex >= 0 && nCsvColIndex < aCsvRecord.NumValues)
                {
                    sValue = aCsvRecord[nCsvColIndex];
                }
            }
            if (sValue != null)
            {
                this[sColName] = sValue;
            }
        }
    }
}

/*
 * Turns a newline-separated settings string into read-only options for importing a delimited text
 * file. These options cover selector indexes, column numbers and header names, and what happens to
 * imported and not-imported files. All values are set in the constructor. With at least 19 lines,
 * each position feeds one field, and numbers that fail to parse fall back to their defaults. Blank
 * names are restored to defaults and set IsNew. A shorter string yields defaults throughout, and
 * IsValid checks one rule that links two fields.
 */
using System;

namespace SolreVik {
	public class FileDriverBtrImportConfig {

		/// <summary>
		/// True when the input was too short or any name line was blank; numeric parse fallbacks do
		/// not set it.
		/// </summary>
		public readonly bool IsNew;

		public readonly bool chkHeadlines = true;
		public readonly int cmbSeparator;

		public readonly int cmbQuoteSign;

		public readonly int cmbDateFormat;
		public readonly int cmbIdentificationType;

		public readonly int numIDCol = 1;
		public readonly string txtExtraField;

		public readonly bool chkDate = true;
		public readonly string txtIDColName;
		public readonly string txtDateColName;
		public readonly string txtBtrColName;
		public readonly string txtEffColName;
		public readonly int numDateCol = 2;
		public readonly int numBtrCol = 3;
		public readonly int numEffCol = 4;

		public readonly bool optNotImportedDelete;
		public readonly bool optNotImportedMove = true;
		public readonly string txtNotImportedMove;

		public readonly bool optImportedMove;
		public readonly bool optImportedDelete = true;

		public readonly string txtImportedMove;

		public FileDriverBtrImportConfig(string config) {
			// Lines beyond the nineteenth are ignored; 18 lines give the full default set.
			string[] configarr = config.Split(new char[] { '\n' });
			if (configarr.Length >= 19) {

				try {
					this.cmbSeparator = int.Parse(configarr[0]);
				} catch {
					this.cmbSeparator = 0;
				}
				try {
					this.cmbQuoteSign = int.Parse(configarr[1]);
				} catch {
					this.cmbQuoteSign = 0;
				}
				try {
					this.cmbDateFormat = int.Parse(configarr[2]);
				} catch {
					this.cmbDateFormat = 0;
				}
				try {
					this.cmbIdentificationType = int.Parse(configarr[3]);
				} catch {
					this.cmbIdentificationType = 0;
				}
				this.txtExtraField = configarr[4];
				// Only the exact text "0" turns this off; empty or any other text keeps it on.
				this.chkHeadlines = configarr[5] != "0";
				try {
					this.numIDCol = int.Parse(configarr[6]);
				} catch {
					this.numIDCol = 1;
				}
				this.txtIDColName = configarr[7];
				this.chkDate = configarr[8] != "0";
				try {
					this.numDateCol = int.Parse(configarr[9]);
				} catch {
					this.numDateCol = 2;
				}
				this.txtDateColName = configarr[10];
				try {
					this.numBtrCol = int.Parse(configarr[11]);
				} catch {
					this.numBtrCol = 3;
				}
				this.txtBtrColName = configarr[12];
				try {
					this.numEffCol = int.Parse(configarr[13]);
				} catch {
					this.numEffCol = 4;
				}
				this.txtEffColName = configarr[14];
				// Both options of each pair come from one line, so exactly one is true: only "1"
				// selects moving, anything else deleting.
				this.optNotImportedDelete = configarr[15] != "1";
				this.optNotImportedMove = configarr[15] == "1";
				this.txtNotImportedMove = configarr[16];
				this.optImportedDelete = configarr[17] != "1";
				this.optImportedMove = configarr[17] == "1";
				this.txtImportedMove = configarr[18];

				// Whitespace-only names count as blank too.
				if (String.IsNullOrWhiteSpace(this.txtIDColName)) { // Restore the default
					this.txtIDColName = "Modulname";
					this.IsNew = true;
				}
				if (String.IsNullOrWhiteSpace(this.txtDateColName)) { // Restore the default
					this.txtDateColName = "Datum";
					this.IsNew = true;
				}
				if (String.IsNullOrWhiteSpace(this.txtBtrColName)) { // Restore the default
					this.txtBtrColName = "Einschaltstunden";
					this.IsNew = true;
				}
				if (String.IsNullOrWhiteSpace(this.txtEffColName)) { // Restore the default
					this.txtEffColName = "Nutzungsstunden";
					this.IsNew = true;
				}
				if (String.IsNullOrWhiteSpace(this.txtNotImportedMove)) { // Restore the default
					this.txtNotImportedMove = "Fehler";
					this.IsNew = true;
				}
				if (String.IsNullOrWhiteSpace(this.txtImportedMove)) { // Restore the default
					this.txtImportedMove = "Importiert";
					this.IsNew = true;
				}
			} else {
				// optNotImportedDelete and optImportedMove stay false, so failed files are moved
				// and imported files deleted.
				this.cmbSeparator = 0;
				this.cmbQuoteSign = 0;
				this.cmbDateFormat = 0;
				this.cmbIdentificationType = 0;
				this.txtExtraField = "";
				this.chkHeadlines = true;
				this.numIDCol = 1;
				this.txtIDColName = "Modulname";
				this.chkDate = true;
				this.numDateCol = 2;
				this.txtDateColName = "Datum";
				this.numBtrCol = 3;
				this.txtBtrColName = "Einschaltstunden";
				this.numEffCol = 4;
				this.txtEffColName = "Nutzungsstunden";
				this.optNotImportedMove = true;
				this.txtNotImportedMove = "Fehler";
				this.optImportedDelete = true;
				this.txtImportedMove = "Importiert";
				this.IsNew = true;
			}
		}

		public bool IsValid {
			get {
				// Identification type 3 or higher needs a non-blank extra field; type 3 with "" is
				// invalid, type 2 with "" is valid.
				if (this.cmbIdentificationType >= 3 && String.IsNullOrWhiteSpace(this.txtExtraField)) {
					return false;
				}
				return true;
			}
		}
	}
}

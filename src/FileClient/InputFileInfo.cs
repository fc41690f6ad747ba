using System.Collections.Generic;
using System.IO;
using static ValriTor.NordelixArasFileClient.FileClient;

namespace ValriTor.FileClient
{
    /// <summary>
    /// One entry of the file list that the CAD tool writes into ExMapDir. A line holds, separated
    /// by '|':
    /// entry number | CAD item id | CAD item number | file item property | file id ('-' for none)
    /// | update action (-1 new version, 0 referenced by released or superseded, 1 none)
    /// | new version (1 or 0) | file path [| name=value;name=value for the CADFiles relation].
    /// Blank lines and lines starting with '#' hold no entry.
    /// </summary>
    internal class InputFileInfo
    {
        private const int FIELD_COUNT = 8;
        private string[] _Fields;
        private UpdateAction _UpdateAction;
        private bool _UpdateActionIsValid;

        public int EntryNumber { get; private set; }
        public string CadItemId { get { return Field(1); } }
        public string CorrespondingCadItemNumber { get { return Field(2); } }
        public string FileItemProperty { get { return Field(3); } }
        public string FileId { get; set; }
        public bool IsNewVersion { get { return Field(6) == "1"; } }
        public string FilePath { get { return Field(7); } }
        public string FileName { get { return Path.GetFileName(FilePath); } }

        public bool IsCreateNewVersion
        {
            get { return _UpdateAction == UpdateAction.CreateNewVersion; }
            set { _UpdateAction = value ? UpdateAction.CreateNewVersion : UpdateAction.None; }
        }

        public static InputFileInfo FromInputFileInfoLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
            {
                return null;
            }
            InputFileInfo info = new InputFileInfo();
            info._Fields = line.Split('|');
            info.EntryNumber = int.TryParse(info.Field(0), out int entryNumber) ? entryNumber : 0;
            info.FileId = info.Field(4);
            info._UpdateActionIsValid = int.TryParse(info.Field(5), out int action) && System.Enum.IsDefined(typeof(UpdateAction), action);
            info._UpdateAction = (UpdateAction)action;
            return info;
        }

        public bool IsComplete()
        {
            return _Fields.Length >= FIELD_COUNT && EntryNumber > 0 && _UpdateActionIsValid
                && !string.IsNullOrEmpty(CadItemId) && !string.IsNullOrEmpty(FileItemProperty)
                && !string.IsNullOrEmpty(FileId) && !string.IsNullOrEmpty(FilePath);
        }

        /// <summary>
        /// The CADFiles relation's properties given in the ninth field, empty when there are none.
        /// </summary>
        public IDictionary<string, string> GetParametersForMultishape()
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (string pair in Field(8).Split(';', System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = pair.Split('=', 2);
                parameters[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : "";
            }
            return parameters;
        }

        public override string ToString()
        {
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}", EntryNumber, CadItemId, CorrespondingCadItemNumber, FileItemProperty, FileId, (int)_UpdateAction, Field(6), FilePath);
        }

        private string Field(int index)
        {
            return index < _Fields.Length ? _Fields[index].Trim() : "";
        }
    }
}

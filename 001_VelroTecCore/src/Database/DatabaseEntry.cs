using System.Collections.Generic;
using System.Linq;

namespace VelroTec.Core.Database
{
    /// <summary>
    /// One searchable session as the database sees it: a downloaded session together with
    /// everything useful to find it by and, once downloaded, to open it.
    /// </summary>
    public sealed class DatabaseEntry
    {
        /// <summary>
        /// Dispositivo do qual a sessão foi baixada. Com o id da sessão do registro, compõe a
        /// chave do registro — o arquivo pode repetir.
        /// </summary>
        public required string DeviceId { get; init; }
        /// <summary>
        /// Shown as the group title when grouping by device; DeviceId stays the grouping key.
        /// </summary>
        public required string DeviceName { get; init; }
        public required DashSession Session { get; init; }
        public required DownloadRecord Record { get; init; }
        /// <summary>Tags da sessão — valores do usuário que prevalecem sobre os da sessão.</summary>
        public required SessionTags Tags { get; init; }
        /// <summary>
        /// Entries whose file is gone are still kept and searchable; only opening needs the file.
        /// </summary>
        public bool FileExists { get; init; }
        public required string FilePath { get; init; }

        /// <summary>Chave estável do registro: dispositivo + arquivo. Tags mudam, é identidade.</summary>
        public string Id => DeviceId + "#" + Record.Session.Id;

        /// <summary>Valor exibido para um campo — override do usuário, senão o da sessão.</summary>
        public string Value(DatabaseField f) => Tags[f] ?? f switch
        {
            DatabaseField.Driver => Session.Driver,
            DatabaseField.Track => Session.Track,
            _ => ""
        };

        public string Notes => Tags.Notes ?? "";
        /// <summary>
        /// Built fresh on each read, so callers that add to this set do not change the tags.
        /// </summary>
        public HashSet<int> ExcludedLaps => (Tags.ExcludedLaps ?? []).ToHashSet();

        /// <summary>A data foi ajustada à mão — hora de fuso errado, RTC errado.</summary>
        public bool DateFixed => Tags.Date != null || Tags.Time != null;

        /// <summary>
        /// Texto percorrido pela busca — nunca mostrado.
        /// </summary>
        internal string SearchText
        {
            // Rebuilt on every access from current tags, so a user override is found right away
            // and the value of the session itself no longer matches.
            get
            {
                // Fields with no tag and no session value add an empty string, leaving extra
                // spaces that do not affect a substring search.
                var fields = DatabaseFieldText.All.Select(Value);
                return string.Join(" ", new[]
                {
                    Session.FileName, Session.Date, DeviceName, Notes,
                }.Concat(fields));
            }
        }
    }
}

/*
 * Loads the reference tables from Media.pk2's textdata folder: items and characters through their
 * index files, magic options, and the English names of textdata_object. Rows are tab-separated,
 * lines starting with // are comments, and a row whose Service column (0) is not a nonzero number
 * is left out, as the worker's own parsers read them.
 */
using System.Text;
using Legacy_Clientless.GameData.PK2;

namespace Legacy_Clientless.GameData
{
    public class GameReferenceManager
    {
        private const string TextData = @"server_dep\silkroad\textdata\";

        public Dictionary<uint, RefObjItem> ItemData { get; } = new();
        public Dictionary<uint, RefObjCommon> CharacterData { get; } = new();
        public Dictionary<uint, RefMagicOption> MagicOptionData { get; } = new();

        public RefObjItem? GetRefItem(uint id) => ItemData.GetValueOrDefault(id);

        /// <summary>
        /// An item or a character, whichever table holds the id.
        /// </summary>
        public RefObjCommon? GetRefObj(uint id) => (RefObjCommon?)GetRefItem(id) ?? CharacterData.GetValueOrDefault(id);

        public RefMagicOption? GetMagicOption(uint id) => MagicOptionData.GetValueOrDefault(id);

        public RefMagicOption? GetMagicOption(string group, byte degree) =>
            MagicOptionData.Values.FirstOrDefault(option => option.Degree == degree && option.Group.Equals(group, StringComparison.OrdinalIgnoreCase));

        public RefMagicOption? GetMagicOptionByGroup(string group) =>
            MagicOptionData.Values.FirstOrDefault(option => option.Group.Equals(group, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Reads all tables from the archive and reports each step with a percentage. A missing
        /// table leaves its dictionary empty.
        /// </summary>
        public void Load(string mediaPk2Path, Action<string, int> progress)
        {
            progress("Opening " + Path.GetFileName(mediaPk2Path), 0);
            using var pk2 = new Pk2Stream(mediaPk2Path, "169841");

            foreach (var columns in ReadIndexedRows(pk2, "itemdata.txt", 119))
            {
                var item = ReadCommon(new RefObjItem(), columns);
                item.Rarity = byte.Parse(columns[15]);
                item.ItemClass = byte.Parse(columns[61]);
                item.Desc1 = columns[119];
                ItemData[item.ID] = item;
            }
            progress($"Items: {ItemData.Count}", 20);

            foreach (var columns in ReadIndexedRows(pk2, "characterdata.txt", 12))
            {
                var character = ReadCommon(new RefObjCommon(), columns);
                CharacterData[character.ID] = character;
            }
            progress($"Characters: {CharacterData.Count}", 40);

            foreach (var columns in ReadRows(pk2, "magicoption.txt", 7))
            {
                var option = new RefMagicOption
                {
                    Id = uint.Parse(columns[1]),
                    Group = columns[2],
                    Degree = byte.Parse(columns[4]),
                    Param1 = uint.Parse(columns[7])
                };
                MagicOptionData[option.Id] = option;
            }
            progress($"Magic options: {MagicOptionData.Count}", 60);

            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var columns in ReadRows(pk2, "textdata_object.txt", 8))
            {
                names[columns[1]] = columns[8];
            }
            foreach (var record in ItemData.Values.Concat<RefObjCommon>(CharacterData.Values))
            {
                record.Name = names.TryGetValue(record.NameStrID, out var name) && name.Length > 0 ? name : record.CodeName;
            }
            progress($"Names: {names.Count}", 80);
            progress("Reference data loaded", 100);
        }

        private static T ReadCommon<T>(T record, string[] columns) where T : RefObjCommon
        {
            record.ID = uint.Parse(columns[1]);
            record.CodeName = columns[2];
            record.NameStrID = columns[5];
            record.TypeID1 = byte.Parse(columns[9]);
            record.TypeID2 = byte.Parse(columns[10]);
            record.TypeID3 = byte.Parse(columns[11]);
            record.TypeID4 = byte.Parse(columns[12]);
            return record;
        }

        /// <summary>
        /// The index file lists the real tables, one a line; a listed table that is missing is
        /// skipped.
        /// </summary>
        private static IEnumerable<string[]> ReadIndexedRows(Pk2Stream pk2, string indexFile, int lastColumn)
        {
            return ReadLines(pk2, indexFile)
                .Select(line => line.Trim())
                .SelectMany(table => ReadRows(pk2, table, lastColumn));
        }

        private static IEnumerable<string[]> ReadRows(Pk2Stream pk2, string file, int lastColumn)
        {
            return ReadLines(pk2, file)
                .Select(line => line.Split('\t'))
                .Where(columns => columns.Length > lastColumn && byte.TryParse(columns[0], out var service) && service != 0);
        }

        private static IEnumerable<string> ReadLines(Pk2Stream pk2, string file)
        {
            var content = pk2.GetFile(TextData + file)?.GetContent();
            if (content is null) return Enumerable.Empty<string>();
            return Encoding.UTF8.GetString(content)
                .Split('\n')
                .Select(line => line.TrimEnd('\r'))
                .Where(line => !string.IsNullOrWhiteSpace(line) && !line.StartsWith("//"));
        }
    }
}

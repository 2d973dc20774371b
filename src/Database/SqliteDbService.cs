/*
 * Keeps profiles, packages with their dependency and tag links, images and collections in one
 * SQLite file, and creates any missing tables when constructed. Each statement runs on a fresh
 * connection from Open, goes through Command for parameter binding, and closes again. No
 * connection or transaction is shared between calls, so multi-step writes such as replacing
 * dependencies or activation flags are several independent statements. The filtered list methods
 * all build their WHERE clause with BuildItemFilter, so a count, a page and a selection range
 * cover the same items. Pages and ranges also share BuildOrderBy, so they agree on order.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using VarManager.Shared.dto;

namespace VarManager
{
    /// <summary>
    /// The app's SQLite store: profiles, items with their dependencies and tags, images, collections.
    /// Every value goes in as a parameter.
    /// </summary>
    public class SqliteDbService
    {
        /// <summary>
        /// Set once in the constructor from the database path; every Open call creates a new
        /// connection from it.
        /// </summary>
        private readonly string connectionString;

        // Only these column names ever reach an ORDER BY.
        private static readonly string[] SortColumns = { "DisplayName", "CreatorName", "PackageName" };

        /// <summary>
        /// Uses the i alias. Its column order matches reader indexes 0 to 12 in QueryItemsAsync, so
        /// adding or moving a column means changing both places.
        /// </summary>
        private const string ItemColumns =
            "i.Id, i.DisplayName, i.CreatorName, i.PackageName, i.Version, i.VarPath, i.Description, i.Instructions, " +
            "i.PromotionalLink, i.IsExisting, i.IsActivated, i.IsFavorite, i.IsHiden";

        /// <summary>
        /// Creates each missing table and the image index, so a new file is ready at once; CREATE
        /// TABLE IF NOT EXISTS leaves an existing table as it is, even if its columns differ.
        /// </summary>
        public SqliteDbService(string dbPath)
        {
            connectionString = $"Data Source={dbPath}";
            // Opening the connection creates the database file when it does not exist yet.
            using var connection = Open();
            using var cmd = connection.CreateCommand();
            // One command text holding several statements, run in sequence. The link tables use
            // composite primary keys, which is what lets the later INSERT OR IGNORE calls skip
            // duplicate links. Tag is UNIQUE COLLATE NOCASE, so 'Foo' and 'foo' are one tag.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS VamInstances (Id INTEGER PRIMARY KEY AUTOINCREMENT, InstanceName TEXT NOT NULL, VamPath TEXT NOT NULL, StoragePath TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Items (Id INTEGER PRIMARY KEY AUTOINCREMENT, DisplayName TEXT, CreatorName TEXT, PackageName TEXT, Version TEXT,
    VarPath TEXT, Description TEXT, Instructions TEXT, PromotionalLink TEXT, IsExisting INTEGER NOT NULL DEFAULT 1,
    IsActivated INTEGER NOT NULL DEFAULT 0, IsFavorite INTEGER NOT NULL DEFAULT 0, IsHiden INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS ItemDependencies (ItemId INTEGER NOT NULL, DependencyId INTEGER NOT NULL, PRIMARY KEY (ItemId, DependencyId));
CREATE TABLE IF NOT EXISTS Images (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Path TEXT, VarInternalPath TEXT, ParentId INTEGER NOT NULL,
    IsPerson INTEGER NOT NULL DEFAULT 0, IsHair INTEGER NOT NULL DEFAULT 0, IsTexture INTEGER NOT NULL DEFAULT 0, IsClothing INTEGER NOT NULL DEFAULT 0,
    IsScene INTEGER NOT NULL DEFAULT 0, IsAtom INTEGER NOT NULL DEFAULT 0, IsImage INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS Tags (Id INTEGER PRIMARY KEY AUTOINCREMENT, Tag TEXT NOT NULL UNIQUE COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS ItemTags (ItemId INTEGER NOT NULL, TagId INTEGER NOT NULL, PRIMARY KEY (ItemId, TagId));
CREATE TABLE IF NOT EXISTS Collections (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, IsAlwaysActive INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS CollectionItems (CollectionId INTEGER NOT NULL, ItemId INTEGER NOT NULL, PRIMARY KEY (CollectionId, ItemId));
CREATE INDEX IF NOT EXISTS IX_Images_ParentId ON Images (ParentId);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose; every caller here does
        /// so with using.
        /// </summary>
        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The command uses the caller's connection and does not own it. Null values are bound as
        /// DBNull.Value, so SQLite stores NULL. Parameters bind by name, so each name must match
        /// its placeholder in sql, @ included.
        /// </summary>
        private static SqliteCommand Command(SqliteConnection connection, string sql, params (string name, object? value)[] parameters)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return cmd;
        }

        private async Task<int> ExecuteAsync(string sql, params (string name, object? value)[] parameters)
        {
            using var connection = Open();
            using var cmd = Command(connection, sql, parameters);
            // Returns the affected row count.
            return await cmd.ExecuteNonQueryAsync();
        }

        private async Task<int> InsertAsync(string sql, params (string name, object? value)[] parameters)
        {
            using var connection = Open();
            // last_insert_rowid is kept per connection, so it must run in the same command on the
            // same connection as the insert to return this row's id.
            using var cmd = Command(connection, sql + "; SELECT last_insert_rowid();", parameters);
            // SQLite returns a 64-bit integer; Convert.ToInt32 throws OverflowException for an id
            // above int.MaxValue.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// Reads every row of the query through <paramref name="read"/>.
        /// </summary>
        private async Task<List<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> read, params (string name, object? value)[] parameters)
        {
            using var connection = Open();
            using var cmd = Command(connection, sql, parameters);
            using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<T>();
            // The reader is consumed fully before the connection closes, so read must copy values
            // out and must not keep the reader.
            while (await reader.ReadAsync())
                list.Add(read(reader));
            // An empty list, never null, when no row matches.
            return list;
        }

        /// <summary>
        /// The first column must be an integer that fits in an int.
        /// </summary>
        private Task<List<int>> QueryIdsAsync(string sql, params (string name, object? value)[] parameters)
            => QueryAsync(sql, reader => reader.GetInt32(0), parameters);

        /// <summary>
        /// Expects Id, then Tag, as the first two columns.
        /// </summary>
        private Task<List<tagDto>> QueryTagsAsync(string sql, params (string name, object? value)[] parameters)
            => QueryAsync(sql, reader => new tagDto { Id = reader.GetInt32(0), Tag = reader.GetString(1) }, parameters);

        #region profiles

        /// <summary>
        /// Column order must be Id, InstanceName, VamPath, StoragePath; the NOT NULL columns mean
        /// GetString never meets a NULL here.
        /// </summary>
        private Task<List<VamInstanceDto>> QueryVamInstancesAsync(string sql, params (string name, object? value)[] parameters)
            => QueryAsync(sql, reader => new VamInstanceDto
            {
                Id = reader.GetInt32(0), InstanceName = reader.GetString(1), VamPath = reader.GetString(2), StoragePath = reader.GetString(3)
            }, parameters);

        public Task<List<VamInstanceDto>> GetAllVamInstancesAsync()
            => QueryVamInstancesAsync("SELECT Id, InstanceName, VamPath, StoragePath FROM VamInstances ORDER BY Id");

        /// <summary>
        /// Null when no profile has that id.
        /// </summary>
        public async Task<VamInstanceDto?> GetVamInstanceByIdAsync(int id)
            => (await QueryVamInstancesAsync("SELECT Id, InstanceName, VamPath, StoragePath FROM VamInstances WHERE Id = @id", ("@id", id))).FirstOrDefault();

        /// <summary>
        /// Returns the new profile's id; dto.Id is not used.
        /// </summary>
        public Task<int> CreateVamInstanceAsync(VamInstanceDto dto)
            => InsertAsync("INSERT INTO VamInstances (InstanceName, VamPath, StoragePath) VALUES (@name, @vam, @storage)",
                ("@name", dto.InstanceName), ("@vam", dto.VamPath), ("@storage", dto.StoragePath));

        /// <summary>
        /// When dto.Id matches no profile, no row changes and no error is raised.
        /// </summary>
        public Task UpdateVamInstanceAsync(VamInstanceDto dto)
            => ExecuteAsync("UPDATE VamInstances SET InstanceName = @name, VamPath = @vam, StoragePath = @storage WHERE Id = @id",
                ("@name", dto.InstanceName), ("@vam", dto.VamPath), ("@storage", dto.StoragePath), ("@id", dto.Id));

        #endregion

        #region items

        private static (string name, object? value)[] ItemParameters(ItemDto item) => new (string, object?)[]
        {
            ("@id", item.Id), ("@displayName", item.DisplayName), ("@creator", item.CreatorName), ("@package", item.PackageName),
            ("@version", item.Version), ("@varPath", item.VarPath), ("@description", item.Description),
            ("@instructions", item.Instructions), ("@promo", item.PromotionalLink), ("@existing", item.IsExisting),
            ("@activated", item.IsActivated), ("@favorite", item.IsFavorite), ("@hiden", item.IsHiden)
        };

        /// <summary>
        /// Returns the new item id. Dependencies and Tags on the dto are not stored here;
        /// SetItemDependenciesAsync and AddTagToItemsAsync do that.
        /// </summary>
        public Task<int> CreateItemAsync(ItemDto item)
            => InsertAsync(@"INSERT INTO Items (DisplayName, CreatorName, PackageName, Version, VarPath, Description, Instructions, PromotionalLink,
                IsExisting, IsActivated, IsFavorite, IsHiden) VALUES (@displayName, @creator, @package, @version, @varPath, @description,
                @instructions, @promo, @existing, @activated, @favorite, @hiden)", ItemParameters(item));

        /// <summary>
        /// Overwrites every stored column from the dto, the flags included; dependency and tag
        /// links stay as they are.
        /// </summary>
        public Task UpdateItemAsync(ItemDto item)
            => ExecuteAsync(@"UPDATE Items SET DisplayName = @displayName, CreatorName = @creator, PackageName = @package, Version = @version,
                VarPath = @varPath, Description = @description, Instructions = @instructions, PromotionalLink = @promo,
                IsExisting = @existing, IsActivated = @activated, IsFavorite = @favorite, IsHiden = @hiden WHERE Id = @id", ItemParameters(item));

        /// <summary>
        /// Reads items and fills each one's Dependencies and Tags.
        /// </summary>
        private async Task<List<ItemDto>> QueryItemsAsync(string sql, params (string name, object? value)[] parameters)
        {
            // The rows are read first and the links afterwards, so the item reader's connection is
            // closed before the per-item queries each open their own.
            var items = await QueryAsync(sql, reader =>
            {
                // Text turns NULL into an empty string for the non-nullable dto fields;
                // NullableText keeps NULL for the optional ones.
                string Text(int i) => reader.IsDBNull(i) ? string.Empty : reader.GetString(i);
                string? NullableText(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
                return new ItemDto
                {
                    Id = reader.GetInt32(0),
                    DisplayName = Text(1),
                    CreatorName = Text(2),
                    PackageName = Text(3),
                    Version = Text(4),
                    VarPath = NullableText(5),
                    Description = NullableText(6),
                    Instructions = NullableText(7),
                    PromotionalLink = NullableText(8),
                    IsExisting = reader.GetBoolean(9),
                    IsActivated = reader.GetBoolean(10),
                    IsFavorite = reader.GetBoolean(11),
                    IsHiden = reader.GetBoolean(12)
                };
            }, parameters);

            // Two extra queries per item, so a page of 50 items costs 1 + 100 queries, each on its
            // own connection.
            foreach (var item in items)
            {
                // Ordering by rowid returns links in insertion order. Because
                // SetItemDependenciesAsync deletes and re-inserts the whole list, this is the
                // order of the list it was last given.
                item.Dependencies = await QueryIdsAsync("SELECT DependencyId FROM ItemDependencies WHERE ItemId = @id ORDER BY rowid", ("@id", item.Id));
                // Tags are sorted by name, ignoring case.
                item.Tags = await QueryTagsAsync(
                    "SELECT t.Id, t.Tag FROM ItemTags it JOIN Tags t ON t.Id = it.TagId WHERE it.ItemId = @id ORDER BY t.Tag COLLATE NOCASE", ("@id", item.Id));
            }

            return items;
        }

        public async Task<ItemDto?> GetItemByIdAsync(int id)
            => (await QueryItemsAsync($"SELECT {ItemColumns} FROM Items i WHERE i.Id = @id", ("@id", id))).FirstOrDefault();

        public Task<List<ItemDto>> GetAllItemsAsync()
            => QueryItemsAsync($"SELECT {ItemColumns} FROM Items i ORDER BY i.Id");

        public Task<List<ItemDto>> GetItemsByPackageAndCreatorAsync(string packageName, string creatorName)
            => QueryItemsAsync($"SELECT {ItemColumns} FROM Items i WHERE i.PackageName = @package COLLATE NOCASE AND i.CreatorName = @creator COLLATE NOCASE ORDER BY i.Id",
                ("@package", packageName), ("@creator", creatorName));

        /// <summary>
        /// The distinct creators of the listed (existing) packages.
        /// </summary>
        public Task<List<string>> GetAllCreatorsAsync()
            => QueryAsync("SELECT DISTINCT CreatorName FROM Items WHERE IsExisting = 1 AND CreatorName IS NOT NULL AND CreatorName <> '' ORDER BY CreatorName COLLATE NOCASE",
                reader => reader.GetString(0));

        public async Task SetItemDependenciesAsync(int itemId, IEnumerable<int> dependencyIds)
        {
            // Deleting first drops ids that are missing from the new list; an empty dependencyIds
            // leaves the item with no dependencies.
            await ExecuteAsync("DELETE FROM ItemDependencies WHERE ItemId = @id", ("@id", itemId));
            // Each insert is a separate statement on its own connection. A repeated id is skipped
            // by the primary key and INSERT OR IGNORE, keeping its first position.
            foreach (var depId in dependencyIds)
                await ExecuteAsync("INSERT OR IGNORE INTO ItemDependencies (ItemId, DependencyId) VALUES (@id, @dep)", ("@id", itemId), ("@dep", depId));
        }

        public Task SetItemFavoriteAsync(int itemId, bool isFavorite)
            => ExecuteAsync("UPDATE Items SET IsFavorite = @favorite WHERE Id = @id", ("@favorite", isFavorite), ("@id", itemId));

        /// <summary>
        /// The given items become activated, every other item not.
        /// </summary>
        public async Task SetActivatedItemsAsync(IEnumerable<int> activatedIds)
        {
            // Clearing every row first means any id left out ends up not activated. For example,
            // ids {3, 7} leave exactly items 3 and 7 activated, provided both exist.
            await ExecuteAsync("UPDATE Items SET IsActivated = 0");
            // An id that matches no item changes nothing.
            foreach (var id in activatedIds)
                await ExecuteAsync("UPDATE Items SET IsActivated = 1 WHERE Id = @id", ("@id", id));
        }

        #endregion

        #region filtered lists

        /// <summary>
        /// The one WHERE clause behind the count, the page and the range of both lists.
        /// </summary>
        private static string BuildItemFilter(List<(string name, object? value)> parameters, int? collectionId, bool favoritesOnly, string? creatorFilter,
            string? displayNameFilter, bool hasImage, bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene,
            bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
        {
            // Always limits the result to existing items, so placeholders never reach counts,
            // pages or ranges; each condition below is ANDed onto this one.
            var where = new StringBuilder("WHERE i.IsExisting = 1");
            // Keeps only items linked to that collection; null means all items.
            if (collectionId.HasValue)
            {
                where.Append(" AND i.Id IN (SELECT ItemId FROM CollectionItems WHERE CollectionId = @collectionId)");
                parameters.Add(("@collectionId", collectionId.Value));
            }
            if (favoritesOnly)
                where.Append(" AND i.IsFavorite = 1");
            // Whitespace-only text adds no condition. Otherwise it is a substring match on lower()
            // of both sides, so 'Ann' matches 'Joanna'. instr is not LIKE, so % and _ match
            // literally, and a NULL CreatorName never matches.
            if (!string.IsNullOrWhiteSpace(creatorFilter))
            {
                where.Append(" AND instr(lower(i.CreatorName), lower(@creatorFilter)) > 0");
                parameters.Add(("@creatorFilter", creatorFilter));
            }
            // Matches the same way as the creator filter; an item with NULL DisplayName never
            // matches.
            if (!string.IsNullOrWhiteSpace(displayNameFilter))
            {
                where.Append(" AND instr(lower(i.DisplayName), lower(@displayNameFilter)) > 0");
                parameters.Add(("@displayNameFilter", displayNameFilter));
            }
            // Any image row for the item is enough.
            if (hasImage)
                where.Append(" AND EXISTS (SELECT 1 FROM Images m WHERE m.ParentId = i.Id)");
            // Column names come only from this fixed list, so the interpolation puts no caller
            // text into the SQL. Each set flag adds its own EXISTS: person and hair together need
            // an image for each, not one image carrying both flags.
            foreach (var (flag, column) in new[] { (isPerson, "IsPerson"), (isHair, "IsHair"), (isTexture, "IsTexture"),
                (isClothing, "IsClothing"), (isScene, "IsScene"), (isAtom, "IsAtom"), (isImage, "IsImage") })
            {
                if (flag)
                    where.Append($" AND EXISTS (SELECT 1 FROM Images m WHERE m.ParentId = i.Id AND m.{column} = 1)");
            }

            // Duplicates are removed because the AND count below compares against the number of
            // distinct tags; a null tagIds means no tag condition.
            var tags = tagIds?.Distinct().ToList() ?? new List<int>();
            if (tags.Count > 0)
            {
                var names = new List<string>();
                // One numbered placeholder per tag; tags {4, 9} give '@tag0, @tag1'.
                for (int t = 0; t < tags.Count; t++)
                {
                    names.Add($"@tag{t}");
                    parameters.Add(($"@tag{t}", tags[t]));
                }
                var inList = string.Join(", ", names);
                // AND mode counts the item's links among these tags and requires that count to
                // equal the number of tags; the ItemTags primary key stops a tag being counted
                // twice. With tags {4, 9}, an item tagged only 4 counts 1, not 2, and is dropped.
                // OR mode needs any one link.
                if (tagUseAnd)
                {
                    where.Append($" AND (SELECT COUNT(*) FROM ItemTags it WHERE it.ItemId = i.Id AND it.TagId IN ({inList})) = @tagCount");
                    parameters.Add(("@tagCount", tags.Count));
                }
                else
                {
                    where.Append($" AND EXISTS (SELECT 1 FROM ItemTags it WHERE it.ItemId = i.Id AND it.TagId IN ({inList}))");
                }
            }

            return where.ToString();
        }

        private static string BuildOrderBy(string? sortBy, bool sortDescending)
        {
            // A null or unknown sortBy falls back to DisplayName, and only a SortColumns entry
            // ever reaches the SQL.
            var column = SortColumns.FirstOrDefault(c => string.Equals(c, sortBy, StringComparison.OrdinalIgnoreCase)) ?? "DisplayName";
            // i.Id as the second key breaks ties between equal names, so the order is the same on
            // every call and pages and ranges line up.
            return $"ORDER BY i.{column} COLLATE NOCASE {(sortDescending ? "DESC" : "ASC")}, i.Id";
        }

        /// <summary>
        /// No ORDER BY is used, since order does not change a count.
        /// </summary>
        private async Task<int> CountFilteredAsync(int? collectionId, bool favoritesOnly, string? creatorFilter, string? displayNameFilter,
            bool hasImage, bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage,
            List<int>? tagIds, bool tagUseAnd)
        {
            var parameters = new List<(string name, object? value)>();
            var where = BuildItemFilter(parameters, collectionId, favoritesOnly, creatorFilter, displayNameFilter, hasImage, isPerson, isHair,
                isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd);
            using var connection = Open();
            using var cmd = Command(connection, $"SELECT COUNT(*) FROM Items i {where}", parameters.ToArray());
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        private Task<List<ItemDto>> PageFilteredAsync(int? collectionId, int startIndex, int count, bool favoritesOnly,
            string? creatorFilter, string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage, bool isPerson,
            bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
        {
            // startIndex is a zero-based row offset, so startIndex 40 with count 20 returns rows
            // 41 to 60 of the sorted list. In SQLite a negative LIMIT means no limit.
            var parameters = new List<(string name, object? value)> { ("@count", count), ("@start", startIndex) };
            var where = BuildItemFilter(parameters, collectionId, favoritesOnly, creatorFilter, displayNameFilter, hasImage, isPerson, isHair,
                isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd);
            return QueryItemsAsync($"SELECT {ItemColumns} FROM Items i {where} {BuildOrderBy(sortBy, sortDescending)} LIMIT @count OFFSET @start",
                parameters.ToArray());
        }

        /// <summary>
        /// The ids of all filtered items in the list's sorted order.
        /// </summary>
        private Task<List<int>> IdsFilteredAsync(int? collectionId, bool favoritesOnly, string? creatorFilter, string? displayNameFilter,
            string? sortBy, bool sortDescending, bool hasImage, bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene,
            bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
        {
            // No LIMIT is applied, so a range can span any number of pages.
            var parameters = new List<(string name, object? value)>();
            var where = BuildItemFilter(parameters, collectionId, favoritesOnly, creatorFilter, displayNameFilter, hasImage, isPerson, isHair,
                isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd);
            return QueryIdsAsync($"SELECT i.Id FROM Items i {where} {BuildOrderBy(sortBy, sortDescending)}", parameters.ToArray());
        }

        /// <summary>
        /// The ids from one anchor to the other, both included, in the list's filtered and sorted order.
        /// </summary>
        private static List<int> RangeBetween(List<int> orderedIds, int firstId, int secondId)
        {
            // Positions in the sorted list. For [5, 2, 9, 7] with firstId 7 and secondId 2, a = 3
            // and b = 1, so GetRange(1, 3) returns [2, 9, 7].
            int a = orderedIds.IndexOf(firstId);
            int b = orderedIds.IndexOf(secondId);
            // If either anchor is filtered out or unknown, the result is an empty list rather than
            // a partial range.
            if (a < 0 || b < 0)
                return new List<int>();
            // The result is in list order whichever anchor comes first; passing the same id twice
            // gives that one id.
            return orderedIds.GetRange(Math.Min(a, b), Math.Abs(a - b) + 1);
        }

        /// <summary>
        /// Counts over all existing items, not limited to a collection.
        /// </summary>
        public Task<int> GetItemsCountFilteredAsync(bool favoritesOnly, string? creatorFilter, string? displayNameFilter, bool hasImage,
            bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
            => CountFilteredAsync(null, favoritesOnly, creatorFilter, displayNameFilter, hasImage, isPerson, isHair, isTexture, isClothing,
                isScene, isAtom, isImage, tagIds, tagUseAnd);

        /// <summary>
        /// Same filters as the count above, limited to one collection.
        /// </summary>
        public Task<int> GetItemsCountForCollectionFilteredAsync(int collectionId, bool favoritesOnly, string? creatorFilter,
            string? displayNameFilter, bool hasImage, bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom,
            bool isImage, List<int>? tagIds, bool tagUseAnd)
            => CountFilteredAsync(collectionId, favoritesOnly, creatorFilter, displayNameFilter, hasImage, isPerson, isHair, isTexture,
                isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd);

        /// <summary>
        /// The page follows the order that BuildOrderBy produces from sortBy and sortDescending.
        /// </summary>
        public Task<List<ItemDto>> GetItemsPagedFilteredAsync(int startIndex, int count, bool favoritesOnly, string? creatorFilter,
            string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage, bool isPerson, bool isHair, bool isTexture,
            bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
            => PageFilteredAsync(null, startIndex, count, favoritesOnly, creatorFilter, displayNameFilter, sortBy, sortDescending,
                hasImage, isPerson, isHair, isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd);

        public Task<List<ItemDto>> GetItemsForCollectionPagedFilteredAsync(int collectionId, int startIndex, int count,
            bool favoritesOnly, string? creatorFilter, string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage,
            bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds,
            bool tagUseAnd)
            => PageFilteredAsync(collectionId, startIndex, count, favoritesOnly, creatorFilter, displayNameFilter, sortBy,
                sortDescending, hasImage, isPerson, isHair, isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd);

        /// <summary>
        /// Runs the full id query and then cuts out the range, so both anchors must pass the
        /// filters the list is showing.
        /// </summary>
        public async Task<List<int>> GetFilteredItemIdsRangeAsync(int firstId, int secondId, bool favoritesOnly, string? creatorFilter,
            string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage, bool isPerson, bool isHair, bool isTexture,
            bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
            => RangeBetween(await IdsFilteredAsync(null, favoritesOnly, creatorFilter, displayNameFilter, sortBy,
                sortDescending, hasImage, isPerson, isHair, isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd),
                firstId, secondId);

        /// <summary>
        /// Same as the range above, limited to one collection.
        /// </summary>
        public async Task<List<int>> GetFilteredCollectionItemIdsRangeAsync(int collectionId, int firstId, int secondId,
            bool favoritesOnly, string? creatorFilter, string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage,
            bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds,
            bool tagUseAnd)
            => RangeBetween(await IdsFilteredAsync(collectionId, favoritesOnly, creatorFilter, displayNameFilter, sortBy,
                sortDescending, hasImage, isPerson, isHair, isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd),
                firstId, secondId);

        #endregion

        #region images

        /// <summary>
        /// Returns the new image id. ParentId ties the image to an item, and the flags feed the
        /// image conditions in BuildItemFilter.
        /// </summary>
        public Task<int> CreateImageAsync(ImageRowDto image)
            => InsertAsync(@"INSERT INTO Images (Name, Path, VarInternalPath, ParentId, IsPerson, IsHair, IsTexture, IsClothing, IsScene, IsAtom, IsImage)
                VALUES (@name, @path, @internal, @parent, @person, @hair, @texture, @clothing, @scene, @atom, @image)",
                ("@name", image.Name), ("@path", image.Path), ("@internal", image.VarInternalPath), ("@parent", image.ParentId),
                ("@person", image.IsPerson), ("@hair", image.IsHair), ("@texture", image.IsTexture), ("@clothing", image.IsClothing),
                ("@scene", image.IsScene), ("@atom", image.IsAtom), ("@image", image.IsImage));

        /// <summary>
        /// Returns images in insertion order; a NULL name or path becomes an empty string.
        /// </summary>
        public Task<List<ImageRowDto>> GetImagesForItemAsync(int itemId)
            => QueryAsync(@"SELECT Id, Name, Path, VarInternalPath, ParentId, IsPerson, IsHair, IsTexture, IsClothing, IsScene, IsAtom, IsImage
                  FROM Images WHERE ParentId = @id ORDER BY Id", reader => new ImageRowDto
            {
                Id = reader.GetInt32(0),
                Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                Path = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                VarInternalPath = reader.IsDBNull(3) ? null : reader.GetString(3),
                ParentId = reader.GetInt32(4),
                IsPerson = reader.GetBoolean(5),
                IsHair = reader.GetBoolean(6),
                IsTexture = reader.GetBoolean(7),
                IsClothing = reader.GetBoolean(8),
                IsScene = reader.GetBoolean(9),
                IsAtom = reader.GetBoolean(10),
                IsImage = reader.GetBoolean(11)
            }, ("@id", itemId));

        /// <summary>
        /// Deletes database rows only.
        /// </summary>
        public Task DeleteImagesForItemAsync(int itemId)
            => ExecuteAsync("DELETE FROM Images WHERE ParentId = @id", ("@id", itemId));

        #endregion

        #region tags

        /// <summary>
        /// Up to <paramref name="limit"/> tags whose name contains the text, ignoring case.
        /// </summary>
        public Task<List<tagDto>> SearchTagsAsync(string text, int limit)
            => QueryTagsAsync("SELECT Id, Tag FROM Tags WHERE instr(lower(Tag), lower(@text)) > 0 ORDER BY Tag COLLATE NOCASE LIMIT @limit",
                ("@text", text), ("@limit", limit));

        /// <summary>
        /// The stored tag of that name, ignoring case, else a new one.
        /// </summary>
        public async Task<tagDto> GetOrCreateTagAsync(string name)
        {
            // Trimming before both statements makes ' Foo ' and 'Foo' reach the same row.
            name = name.Trim();
            // The UNIQUE NOCASE index turns this into a no-op when that name already exists in any
            // case, so the first stored spelling is kept.
            await ExecuteAsync("INSERT OR IGNORE INTO Tags (Tag) VALUES (@tag)", ("@tag", name));
            // The lookup uses the same NOCASE match as the index, so it finds the row just
            // inserted or kept. Asking for 'FOO' returns the stored 'Foo'.
            return (await QueryTagsAsync("SELECT Id, Tag FROM Tags WHERE Tag = @tag COLLATE NOCASE", ("@tag", name))).First();
        }

        public async Task AddTagToItemsAsync(int tagId, IEnumerable<int> itemIds)
        {
            // One statement per item; links that already exist are skipped by the primary key.
            foreach (var itemId in itemIds)
                await ExecuteAsync("INSERT OR IGNORE INTO ItemTags (ItemId, TagId) VALUES (@item, @tag)", ("@item", itemId), ("@tag", tagId));
        }

        public Task RemoveTagFromItemAsync(int itemId, int tagId)
            => ExecuteAsync("DELETE FROM ItemTags WHERE ItemId = @item AND TagId = @tag", ("@item", itemId), ("@tag", tagId));

        #endregion

        #region collections

        public Task<List<CollectionDto>> GetAllCollectionsAsync()
            => QueryAsync("SELECT Id, Name, IsAlwaysActive FROM Collections ORDER BY Name COLLATE NOCASE, Id",
                reader => new CollectionDto { Id = reader.GetInt32(0), Name = reader.GetString(1), IsAlwaysActive = reader.GetBoolean(2) });

        public Task<int> CreateCollectionAsync(string name)
            => InsertAsync("INSERT INTO Collections (Name) VALUES (@name)", ("@name", name));

        /// <summary>
        /// Removes the collection and its item links; no item and no file.
        /// </summary>
        public async Task DeleteCollectionAsync(int collectionId)
        {
            // No foreign keys are declared, so the links are removed explicitly before the
            // collection row.
            await ExecuteAsync("DELETE FROM CollectionItems WHERE CollectionId = @id", ("@id", collectionId));
            await ExecuteAsync("DELETE FROM Collections WHERE Id = @id", ("@id", collectionId));
        }

        public Task SetCollectionAlwaysActiveAsync(int collectionId, bool isAlwaysActive)
            => ExecuteAsync("UPDATE Collections SET IsAlwaysActive = @active WHERE Id = @id", ("@active", isAlwaysActive), ("@id", collectionId));

        public Task<List<int>> GetCollectionItemIdsAsync(int collectionId)
            => QueryIdsAsync("SELECT ItemId FROM CollectionItems WHERE CollectionId = @id ORDER BY rowid", ("@id", collectionId));

        public async Task AddItemsToCollectionAsync(int collectionId, IEnumerable<int> itemIds)
        {
            // Items already in the collection are skipped by the primary key.
            foreach (var itemId in itemIds)
                await ExecuteAsync("INSERT OR IGNORE INTO CollectionItems (CollectionId, ItemId) VALUES (@collection, @item)",
                    ("@collection", collectionId), ("@item", itemId));
        }

        public async Task RemoveItemsFromCollectionAsync(int collectionId, IEnumerable<int> itemIds)
        {
            // An id that is not in the collection changes nothing.
            foreach (var itemId in itemIds)
                await ExecuteAsync("DELETE FROM CollectionItems WHERE CollectionId = @collection AND ItemId = @item",
                    ("@collection", collectionId), ("@item", itemId));
        }

        #endregion
    }
}

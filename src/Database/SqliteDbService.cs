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
        private readonly string connectionString;

        // Only these column names ever reach an ORDER BY.
        private static readonly string[] SortColumns = { "DisplayName", "CreatorName", "PackageName" };

        private const string ItemColumns =
            "i.Id, i.DisplayName, i.CreatorName, i.PackageName, i.Version, i.VarPath, i.Description, i.Instructions, " +
            "i.PromotionalLink, i.IsExisting, i.IsActivated, i.IsFavorite, i.IsHiden";

        public SqliteDbService(string dbPath)
        {
            connectionString = $"Data Source={dbPath}";
            using var connection = Open();
            using var cmd = connection.CreateCommand();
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

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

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
            return await cmd.ExecuteNonQueryAsync();
        }

        private async Task<int> InsertAsync(string sql, params (string name, object? value)[] parameters)
        {
            using var connection = Open();
            using var cmd = Command(connection, sql + "; SELECT last_insert_rowid();", parameters);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        private async Task<List<int>> QueryIdsAsync(string sql, params (string name, object? value)[] parameters)
        {
            using var connection = Open();
            using var cmd = Command(connection, sql, parameters);
            using var reader = await cmd.ExecuteReaderAsync();
            var ids = new List<int>();
            while (await reader.ReadAsync())
                ids.Add(reader.GetInt32(0));
            return ids;
        }

        #region profiles

        public async Task<List<VamInstanceDto>> GetAllVamInstancesAsync()
        {
            using var connection = Open();
            using var cmd = Command(connection, "SELECT Id, InstanceName, VamPath, StoragePath FROM VamInstances ORDER BY Id");
            using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<VamInstanceDto>();
            while (await reader.ReadAsync())
                list.Add(new VamInstanceDto { Id = reader.GetInt32(0), InstanceName = reader.GetString(1), VamPath = reader.GetString(2), StoragePath = reader.GetString(3) });
            return list;
        }

        public async Task<VamInstanceDto?> GetVamInstanceByIdAsync(int id)
            => (await GetAllVamInstancesAsync()).FirstOrDefault(i => i.Id == id);

        public Task<int> CreateVamInstanceAsync(VamInstanceDto dto)
            => InsertAsync("INSERT INTO VamInstances (InstanceName, VamPath, StoragePath) VALUES (@name, @vam, @storage)",
                ("@name", dto.InstanceName), ("@vam", dto.VamPath), ("@storage", dto.StoragePath));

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

        public Task<int> CreateItemAsync(ItemDto item)
            => InsertAsync(@"INSERT INTO Items (DisplayName, CreatorName, PackageName, Version, VarPath, Description, Instructions, PromotionalLink,
                IsExisting, IsActivated, IsFavorite, IsHiden) VALUES (@displayName, @creator, @package, @version, @varPath, @description,
                @instructions, @promo, @existing, @activated, @favorite, @hiden)", ItemParameters(item));

        public Task UpdateItemAsync(ItemDto item)
            => ExecuteAsync(@"UPDATE Items SET DisplayName = @displayName, CreatorName = @creator, PackageName = @package, Version = @version,
                VarPath = @varPath, Description = @description, Instructions = @instructions, PromotionalLink = @promo,
                IsExisting = @existing, IsActivated = @activated, IsFavorite = @favorite, IsHiden = @hiden WHERE Id = @id", ItemParameters(item));

        /// <summary>
        /// Reads items and fills each one's Dependencies and Tags.
        /// </summary>
        private async Task<List<ItemDto>> QueryItemsAsync(string sql, params (string name, object? value)[] parameters)
        {
            using var connection = Open();
            var items = new List<ItemDto>();
            using (var cmd = Command(connection, sql, parameters))
            using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    string Text(int i) => reader.IsDBNull(i) ? string.Empty : reader.GetString(i);
                    string? NullableText(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
                    items.Add(new ItemDto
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
                    });
                }
            }

            foreach (var item in items)
            {
                using (var cmd = Command(connection, "SELECT DependencyId FROM ItemDependencies WHERE ItemId = @id ORDER BY rowid", ("@id", item.Id)))
                using (var reader = await cmd.ExecuteReaderAsync())
                    while (await reader.ReadAsync())
                        item.Dependencies.Add(reader.GetInt32(0));

                using (var cmd = Command(connection,
                    "SELECT t.Id, t.Tag FROM ItemTags it JOIN Tags t ON t.Id = it.TagId WHERE it.ItemId = @id ORDER BY t.Tag COLLATE NOCASE", ("@id", item.Id)))
                using (var reader = await cmd.ExecuteReaderAsync())
                    while (await reader.ReadAsync())
                        item.Tags.Add(new tagDto { Id = reader.GetInt32(0), Tag = reader.GetString(1) });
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
        public async Task<List<string>> GetAllCreatorsAsync()
        {
            using var connection = Open();
            using var cmd = Command(connection,
                "SELECT DISTINCT CreatorName FROM Items WHERE IsExisting = 1 AND CreatorName IS NOT NULL AND CreatorName <> '' ORDER BY CreatorName COLLATE NOCASE");
            using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<string>();
            while (await reader.ReadAsync())
                list.Add(reader.GetString(0));
            return list;
        }

        public async Task SetItemDependenciesAsync(int itemId, IEnumerable<int> dependencyIds)
        {
            await ExecuteAsync("DELETE FROM ItemDependencies WHERE ItemId = @id", ("@id", itemId));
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
            await ExecuteAsync("UPDATE Items SET IsActivated = 0");
            foreach (var id in activatedIds)
                await ExecuteAsync("UPDATE Items SET IsActivated = 1 WHERE Id = @id", ("@id", id));
        }

        #endregion

        #region filtered lists

        /// <summary>
        /// The one WHERE clause behind the count, the page and the range of both lists.
        /// </summary>
        private static string BuildItemFilter(SqliteCommand cmd, int? collectionId, bool favoritesOnly, string? creatorFilter,
            string? displayNameFilter, bool hasImage, bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene,
            bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
        {
            var where = new StringBuilder("WHERE i.IsExisting = 1");
            if (collectionId.HasValue)
            {
                where.Append(" AND i.Id IN (SELECT ItemId FROM CollectionItems WHERE CollectionId = @collectionId)");
                cmd.Parameters.AddWithValue("@collectionId", collectionId.Value);
            }
            if (favoritesOnly)
                where.Append(" AND i.IsFavorite = 1");
            if (!string.IsNullOrWhiteSpace(creatorFilter))
            {
                where.Append(" AND instr(lower(i.CreatorName), lower(@creatorFilter)) > 0");
                cmd.Parameters.AddWithValue("@creatorFilter", creatorFilter);
            }
            if (!string.IsNullOrWhiteSpace(displayNameFilter))
            {
                where.Append(" AND instr(lower(i.DisplayName), lower(@displayNameFilter)) > 0");
                cmd.Parameters.AddWithValue("@displayNameFilter", displayNameFilter);
            }
            if (hasImage)
                where.Append(" AND EXISTS (SELECT 1 FROM Images m WHERE m.ParentId = i.Id)");
            foreach (var (flag, column) in new[] { (isPerson, "IsPerson"), (isHair, "IsHair"), (isTexture, "IsTexture"),
                (isClothing, "IsClothing"), (isScene, "IsScene"), (isAtom, "IsAtom"), (isImage, "IsImage") })
            {
                if (flag)
                    where.Append($" AND EXISTS (SELECT 1 FROM Images m WHERE m.ParentId = i.Id AND m.{column} = 1)");
            }

            var tags = tagIds?.Distinct().ToList() ?? new List<int>();
            if (tags.Count > 0)
            {
                var names = new List<string>();
                for (int t = 0; t < tags.Count; t++)
                {
                    names.Add($"@tag{t}");
                    cmd.Parameters.AddWithValue($"@tag{t}", tags[t]);
                }
                var inList = string.Join(", ", names);
                if (tagUseAnd)
                {
                    where.Append($" AND (SELECT COUNT(*) FROM ItemTags it WHERE it.ItemId = i.Id AND it.TagId IN ({inList})) = @tagCount");
                    cmd.Parameters.AddWithValue("@tagCount", tags.Count);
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
            var column = SortColumns.FirstOrDefault(c => string.Equals(c, sortBy, StringComparison.OrdinalIgnoreCase)) ?? "DisplayName";
            return $"ORDER BY i.{column} COLLATE NOCASE {(sortDescending ? "DESC" : "ASC")}, i.Id";
        }

        private async Task<int> CountFilteredAsync(int? collectionId, bool favoritesOnly, string? creatorFilter, string? displayNameFilter,
            bool hasImage, bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage,
            List<int>? tagIds, bool tagUseAnd)
        {
            using var connection = Open();
            using var cmd = connection.CreateCommand();
            var where = BuildItemFilter(cmd, collectionId, favoritesOnly, creatorFilter, displayNameFilter, hasImage, isPerson, isHair,
                isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd);
            cmd.CommandText = $"SELECT COUNT(*) FROM Items i {where}";
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// The filtered, sorted items from startIndex on; a null count reads the ids alone, all of them.
        /// </summary>
        private async Task<(List<ItemDto> items, List<int> ids)> QueryFilteredAsync(int? collectionId, int startIndex, int? count,
            bool favoritesOnly, string? creatorFilter, string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage,
            bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds,
            bool tagUseAnd)
        {
            using var connection = Open();
            using var cmd = connection.CreateCommand();
            var where = BuildItemFilter(cmd, collectionId, favoritesOnly, creatorFilter, displayNameFilter, hasImage, isPerson, isHair,
                isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd);
            var orderBy = BuildOrderBy(sortBy, sortDescending);
            if (count == null)
            {
                cmd.CommandText = $"SELECT i.Id FROM Items i {where} {orderBy}";
                var ids = new List<int>();
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    ids.Add(reader.GetInt32(0));
                return (new List<ItemDto>(), ids);
            }

            cmd.CommandText = $"SELECT {ItemColumns} FROM Items i {where} {orderBy} LIMIT @count OFFSET @start";
            cmd.Parameters.AddWithValue("@count", count.Value);
            cmd.Parameters.AddWithValue("@start", startIndex);
            var parameters = cmd.Parameters.Cast<SqliteParameter>().Select(p => (p.ParameterName, p.Value)).ToArray();
            return (await QueryItemsAsync(cmd.CommandText, parameters!), new List<int>());
        }

        /// <summary>
        /// The ids from one anchor to the other, both included, in the list's filtered and sorted order.
        /// </summary>
        private static List<int> RangeBetween(List<int> orderedIds, int firstId, int secondId)
        {
            int a = orderedIds.IndexOf(firstId);
            int b = orderedIds.IndexOf(secondId);
            if (a < 0 || b < 0)
                return new List<int>();
            return orderedIds.GetRange(Math.Min(a, b), Math.Abs(a - b) + 1);
        }

        public Task<int> GetItemsCountFilteredAsync(bool favoritesOnly, string? creatorFilter, string? displayNameFilter, bool hasImage,
            bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
            => CountFilteredAsync(null, favoritesOnly, creatorFilter, displayNameFilter, hasImage, isPerson, isHair, isTexture, isClothing,
                isScene, isAtom, isImage, tagIds, tagUseAnd);

        public Task<int> GetItemsCountForCollectionFilteredAsync(int collectionId, bool favoritesOnly, string? creatorFilter,
            string? displayNameFilter, bool hasImage, bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom,
            bool isImage, List<int>? tagIds, bool tagUseAnd)
            => CountFilteredAsync(collectionId, favoritesOnly, creatorFilter, displayNameFilter, hasImage, isPerson, isHair, isTexture,
                isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd);

        public async Task<List<ItemDto>> GetItemsPagedFilteredAsync(int startIndex, int count, bool favoritesOnly, string? creatorFilter,
            string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage, bool isPerson, bool isHair, bool isTexture,
            bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
            => (await QueryFilteredAsync(null, startIndex, count, favoritesOnly, creatorFilter, displayNameFilter, sortBy, sortDescending,
                hasImage, isPerson, isHair, isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd)).items;

        public async Task<List<ItemDto>> GetItemsForCollectionPagedFilteredAsync(int collectionId, int startIndex, int count,
            bool favoritesOnly, string? creatorFilter, string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage,
            bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds,
            bool tagUseAnd)
            => (await QueryFilteredAsync(collectionId, startIndex, count, favoritesOnly, creatorFilter, displayNameFilter, sortBy,
                sortDescending, hasImage, isPerson, isHair, isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd)).items;

        public async Task<List<int>> GetFilteredItemIdsRangeAsync(int firstId, int secondId, bool favoritesOnly, string? creatorFilter,
            string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage, bool isPerson, bool isHair, bool isTexture,
            bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds, bool tagUseAnd)
            => RangeBetween((await QueryFilteredAsync(null, 0, null, favoritesOnly, creatorFilter, displayNameFilter, sortBy,
                sortDescending, hasImage, isPerson, isHair, isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd)).ids,
                firstId, secondId);

        public async Task<List<int>> GetFilteredCollectionItemIdsRangeAsync(int collectionId, int firstId, int secondId,
            bool favoritesOnly, string? creatorFilter, string? displayNameFilter, string? sortBy, bool sortDescending, bool hasImage,
            bool isPerson, bool isHair, bool isTexture, bool isClothing, bool isScene, bool isAtom, bool isImage, List<int>? tagIds,
            bool tagUseAnd)
            => RangeBetween((await QueryFilteredAsync(collectionId, 0, null, favoritesOnly, creatorFilter, displayNameFilter, sortBy,
                sortDescending, hasImage, isPerson, isHair, isTexture, isClothing, isScene, isAtom, isImage, tagIds, tagUseAnd)).ids,
                firstId, secondId);

        #endregion

        #region images

        public Task<int> CreateImageAsync(ImageRowDto image)
            => InsertAsync(@"INSERT INTO Images (Name, Path, VarInternalPath, ParentId, IsPerson, IsHair, IsTexture, IsClothing, IsScene, IsAtom, IsImage)
                VALUES (@name, @path, @internal, @parent, @person, @hair, @texture, @clothing, @scene, @atom, @image)",
                ("@name", image.Name), ("@path", image.Path), ("@internal", image.VarInternalPath), ("@parent", image.ParentId),
                ("@person", image.IsPerson), ("@hair", image.IsHair), ("@texture", image.IsTexture), ("@clothing", image.IsClothing),
                ("@scene", image.IsScene), ("@atom", image.IsAtom), ("@image", image.IsImage));

        public async Task<List<ImageRowDto>> GetImagesForItemAsync(int itemId)
        {
            using var connection = Open();
            using var cmd = Command(connection,
                @"SELECT Id, Name, Path, VarInternalPath, ParentId, IsPerson, IsHair, IsTexture, IsClothing, IsScene, IsAtom, IsImage
                  FROM Images WHERE ParentId = @id ORDER BY Id", ("@id", itemId));
            using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<ImageRowDto>();
            while (await reader.ReadAsync())
            {
                list.Add(new ImageRowDto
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
                });
            }
            return list;
        }

        public Task DeleteImagesForItemAsync(int itemId)
            => ExecuteAsync("DELETE FROM Images WHERE ParentId = @id", ("@id", itemId));

        #endregion

        #region tags

        /// <summary>
        /// Up to <paramref name="limit"/> tags whose name contains the text, ignoring case.
        /// </summary>
        public async Task<List<tagDto>> SearchTagsAsync(string text, int limit)
        {
            using var connection = Open();
            using var cmd = Command(connection,
                "SELECT Id, Tag FROM Tags WHERE instr(lower(Tag), lower(@text)) > 0 ORDER BY Tag COLLATE NOCASE LIMIT @limit",
                ("@text", text), ("@limit", limit));
            using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<tagDto>();
            while (await reader.ReadAsync())
                list.Add(new tagDto { Id = reader.GetInt32(0), Tag = reader.GetString(1) });
            return list;
        }

        /// <summary>
        /// The stored tag of that name, ignoring case, else a new one.
        /// </summary>
        public async Task<tagDto> GetOrCreateTagAsync(string name)
        {
            name = name.Trim();
            await ExecuteAsync("INSERT OR IGNORE INTO Tags (Tag) VALUES (@tag)", ("@tag", name));
            var id = (await QueryIdsAsync("SELECT Id FROM Tags WHERE Tag = @tag COLLATE NOCASE", ("@tag", name))).First();
            using var connection = Open();
            using var cmd = Command(connection, "SELECT Tag FROM Tags WHERE Id = @id", ("@id", id));
            return new tagDto { Id = id, Tag = (string)(await cmd.ExecuteScalarAsync())! };
        }

        public async Task AddTagToItemsAsync(int tagId, IEnumerable<int> itemIds)
        {
            foreach (var itemId in itemIds)
                await ExecuteAsync("INSERT OR IGNORE INTO ItemTags (ItemId, TagId) VALUES (@item, @tag)", ("@item", itemId), ("@tag", tagId));
        }

        public Task RemoveTagFromItemAsync(int itemId, int tagId)
            => ExecuteAsync("DELETE FROM ItemTags WHERE ItemId = @item AND TagId = @tag", ("@item", itemId), ("@tag", tagId));

        #endregion

        #region collections

        public async Task<List<CollectionDto>> GetAllCollectionsAsync()
        {
            using var connection = Open();
            using var cmd = Command(connection, "SELECT Id, Name, IsAlwaysActive FROM Collections ORDER BY Name COLLATE NOCASE, Id");
            using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<CollectionDto>();
            while (await reader.ReadAsync())
                list.Add(new CollectionDto { Id = reader.GetInt32(0), Name = reader.GetString(1), IsAlwaysActive = reader.GetBoolean(2) });
            return list;
        }

        public Task<int> CreateCollectionAsync(string name)
            => InsertAsync("INSERT INTO Collections (Name) VALUES (@name)", ("@name", name));

        /// <summary>
        /// Removes the collection and its item links; no item and no file.
        /// </summary>
        public async Task DeleteCollectionAsync(int collectionId)
        {
            await ExecuteAsync("DELETE FROM CollectionItems WHERE CollectionId = @id", ("@id", collectionId));
            await ExecuteAsync("DELETE FROM Collections WHERE Id = @id", ("@id", collectionId));
        }

        public Task SetCollectionAlwaysActiveAsync(int collectionId, bool isAlwaysActive)
            => ExecuteAsync("UPDATE Collections SET IsAlwaysActive = @active WHERE Id = @id", ("@active", isAlwaysActive), ("@id", collectionId));

        public Task<List<int>> GetCollectionItemIdsAsync(int collectionId)
            => QueryIdsAsync("SELECT ItemId FROM CollectionItems WHERE CollectionId = @id ORDER BY rowid", ("@id", collectionId));

        public async Task AddItemsToCollectionAsync(int collectionId, IEnumerable<int> itemIds)
        {
            foreach (var itemId in itemIds)
                await ExecuteAsync("INSERT OR IGNORE INTO CollectionItems (CollectionId, ItemId) VALUES (@collection, @item)",
                    ("@collection", collectionId), ("@item", itemId));
        }

        public async Task RemoveItemsFromCollectionAsync(int collectionId, IEnumerable<int> itemIds)
        {
            foreach (var itemId in itemIds)
                await ExecuteAsync("DELETE FROM CollectionItems WHERE CollectionId = @collection AND ItemId = @item",
                    ("@collection", collectionId), ("@item", itemId));
        }

        #endregion
    }
}

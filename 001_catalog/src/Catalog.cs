/*
 * Stores each table and one metadata record as JSON files in a catalog subfolder, one file per
 * name. Every read and write takes the one-slot semaphore, so this instance touches the files one
 * operation at a time. UpdateTableAsync merges incoming items into the stored table by id and
 * writes it all back. GetItemsAsync and GetItemsShortAsync list only items with no deletion time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using catalog.dto;

namespace catalog
{
    public class Catalog
    {
        private readonly string _folder;
        private const string CATALOG_FOLDER = "catalog";
        private const string TABLES_NAME = "tables";
        /// <summary>
        /// One slot and not reentrant, so a method holding it must not call another locking method
        /// here; it orders access only within this instance.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _updateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Writes use camelCase names, and reads need no settings because Newtonsoft matches
        /// property names case-insensitively by default.
        /// </summary>
        private JsonSerializerSettings jsonSettings = new JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() };
        public Catalog(string folder)
        {
            _folder = folder;
        }

        // Gets the path to a tables file
        private string GetTablePath(string tableName)
        {
            // Creates the subfolder on demand, so even TableExists can create it; the metadata
            // file lives here too, so a table named tables maps to the same file.
            string folderPath = Path.Combine(_folder, CATALOG_FOLDER);
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            return Path.Combine(folderPath, tableName + ".json");
        }

        public bool TableExists(string tableName)
        {
            return File.Exists(GetTablePath(tableName));
        }

        #region Tables
        public async Task<TablesMetadata> ReadTablesMetadataAsync()
        {
            await _lock.WaitAsync();
            try
            {
                string filePath = GetTablePath(TABLES_NAME);
                // A missing file, or JSON that deserializes to null, gives an empty object rather
                // than null, and ReadTableAsync does the same.
                if (File.Exists(filePath))
                {
                    string json = await File.ReadAllTextAsync(filePath);
                    var tablesMetadata = JsonConvert.DeserializeObject<TablesMetadata>(json);
                    if (tablesMetadata != null)
                        return tablesMetadata;
                }
                return new TablesMetadata();
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task SaveTablesMetadataAsync(TablesMetadata tablesMetadata)
        {
            await _lock.WaitAsync();
            try
            {
                string filePath = GetTablePath(TABLES_NAME);
                string json = JsonConvert.SerializeObject(tablesMetadata, jsonSettings);
                await File.WriteAllTextAsync(filePath, json);
            }
            finally
            {
                _lock.Release();
            }
        }

        #endregion Tables

        #region Table
        public async Task<Table> ReadTableAsync(string tableName)
        {
            await _lock.WaitAsync();
            try
            {
                string filePath = GetTablePath(tableName);
                if (File.Exists(filePath))
                {
                    string json = await File.ReadAllTextAsync(filePath);
                    var table = JsonConvert.DeserializeObject<Table>(json);
                    if (table != null)
                        return table;
                }
                return new Table();
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task SaveTableAsync(string tableName, Table tableToSave)
        {
            await _lock.WaitAsync();
            try
            {
                string filePath = GetTablePath(tableName);
                string json = JsonConvert.SerializeObject(tableToSave, jsonSettings);
                // Overwrites the whole file, so callers must pass the complete table.
                await File.WriteAllTextAsync(filePath, json);
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task UpdateTableAsync(string tableName, Table newData)
        {
            // The read and the save each take the lock themselves, so this method holds only the
            // separate update lock around them; with no incoming items nothing is written.
            await _updateLock.WaitAsync();
            try
            {
                var tableToUpdate = await ReadTableAsync(tableName);

                // Update the items in the table
                if (newData.Items.Count > 0)
                {
                    var items = newData.Items;
                    foreach (var item in items)
                    {
                        // Example: stored ids A, B and incoming ids A, C give the new A, the old B,
                        // then C appended; stored items are never removed.
                        int index = tableToUpdate.Items.FindIndex(x => x.Id == item.Id);

                        if (index != -1)
                            tableToUpdate.Items[index] = item;
                        else
                            tableToUpdate.Items.Add(item);
                    }
                    // Save the updated table
                    await SaveTableAsync(tableName, tableToUpdate);
                }
            }
            finally
            {
                _updateLock.Release();
            }
        }
        #endregion Table
        public async Task<List<TableItem>> GetItemsAsync(string tableName)
        {
            var table = await ReadTableAsync(tableName);
            // Items with a DeletedAt value stay in the file but are left out here.
            if (table != null)
                return table.Items.Where(x => x.DeletedAt == null || x.DeletedAt == null).ToList();
            return new List<TableItem>();
        }
        public async Task<List<string>> GetItemsShortAsync(string tableName)
        {
            var items = await GetItemsAsync(tableName);
            // Names follow stored order; an empty table gives an empty list.
            if (items?.Any() == true)
            {
                return items.Select(x => x.Name).ToList();
            }
            return new List<string>();
        }
    }
}

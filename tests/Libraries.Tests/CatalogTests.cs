/*
 * Tests the file-backed table catalog. Tables and their metadata saved through one Catalog are
 * read back by fresh instances on the same folder, UpdateTableAsync merges items by Id, listings
 * leave out deleted items, and parallel updates to one table lose nothing. Each test gets its own
 * temporary folder, which Dispose deletes with its contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using catalog;
using catalog.dto;
using Xunit;

namespace Libraries.Tests
{
    public class CatalogTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance; xUnit creates one instance per test, so tests never share
        /// files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "catalog-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(folder, true);

        private static TableItem Item(string id, string name, DateTime? deletedAt = null)
            => new TableItem { Id = id, Name = name, DeletedAt = deletedAt };

        [Fact]
        public async Task SavedTableAndMetadataAreReadBack()
        {
            var catalog = new Catalog(folder);
            Assert.False(catalog.TableExists("units"));
            // A table that has never been saved reads back empty.
            Assert.Empty((await catalog.ReadTableAsync("units")).Items);

            await catalog.SaveTablesMetadataAsync(new TablesMetadata { Items = { new TableMetadata { Id = "1", Name = "units", KeepLocalCopy = true } } });
            var table = new Table { Items = { Item("a", "Pump") } };
            table.Items[0].Details.Add(new ItemDetails { ColName = "Rate", Value = 12.5, Type = "number" });
            await catalog.SaveTableAsync("units", table);

            Assert.True(catalog.TableExists("units"));
            // Fresh Catalog instances show that the data comes from the folder, not from the first
            // instance.
            var metadata = Assert.Single((await new Catalog(folder).ReadTablesMetadataAsync()).Items);
            Assert.Equal("units", metadata.Name);
            Assert.True(metadata.KeepLocalCopy);
            var detail = Assert.Single(Assert.Single((await new Catalog(folder).ReadTableAsync("units")).Items).Details);
            Assert.Equal(12.5, (double)detail.Value);
        }

        [Fact]
        public async Task UpdateMergesByIdAndListingSkipsDeletedItems()
        {
            var catalog = new Catalog(folder);
            await catalog.SaveTableAsync("units", new Table { Items = { Item("a", "Old A"), Item("b", "B") } });

            // Item a is replaced, b is left as it is, and c is added even though it carries a
            // deletion time.
            await catalog.UpdateTableAsync("units", new Table { Items = { Item("a", "New A"), Item("c", "C", DateTime.UtcNow) } });

            var stored = await catalog.ReadTableAsync("units");
            // Existing items keep their places and new ones are appended.
            Assert.Equal(new[] { "New A", "B", "C" }, stored.Items.ConvertAll(x => x.Name));
            // Both listings leave out C, which has a DeletedAt.
            Assert.Equal(new[] { "New A", "B" }, await catalog.GetItemsShortAsync("units"));
            Assert.Equal(2, (await catalog.GetItemsAsync("units")).Count);
        }

        [Fact]
        public async Task ConcurrentUpdatesKeepEveryItem()
        {
            var catalog = new Catalog(folder);
            var ids = Enumerable.Range(0, 20).Select(i => "u" + i).ToList();

            // Twenty updates of the same table run at once, each adding its own item, and all
            // twenty must survive.
            await Task.WhenAll(ids.Select(id => Task.Run(() => catalog.UpdateTableAsync("units", new Table { Items = { Item(id, id) } }))));

            Assert.Equal(ids.OrderBy(x => x), (await catalog.ReadTableAsync("units")).Items.Select(x => x.Id).OrderBy(x => x));
        }
    }
}

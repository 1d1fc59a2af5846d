/*
 * Keeps a point-of-sale's offline state in a per-user SQLite file: sales recorded locally, a
 * cached product list and menu, order ids already seen, and a queue of menu edits waiting for the
 * server. Public methods work through connections made by Open and disposed before they return, so
 * no handle stays open between calls. Menu edits first rewrite the cached menu JSON and then queue
 * one change per product key. A sync pass reads GetPendingMenuChanges and calls
 * MarkMenuChangeSynced for each entry, which swaps a negative local product id for the server's
 * id. Sales follow the same pattern through SaveSale, GetPendingSales and MarkSynced.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyriTro.Services;

public sealed class LocalDatabase
{
    /// <summary>
    /// Built once from DatabasePath; every Open creates a fresh connection from it.
    /// </summary>
    private readonly string _connectionString;
    public string DatabasePath { get; }

    /// <summary>
    /// The constructor calls Initialize, so every table exists before any other method runs.
    /// CreateDirectory does nothing when the folder already exists.
    /// </summary>
    public LocalDatabase()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyriTro"
        );
        Directory.CreateDirectory(folder);
        DatabasePath = Path.Combine(folder, "taldelix.db");
        _connectionString = $"Data Source={DatabasePath}";
        Initialize();
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. SQLite's foreign_keys setting
    /// applies only to the current connection, so it is set on each open; without it, the ON DELETE
    /// CASCADE from local_sale_items to local_sales would not fire. WAL mode is stored in the
    /// database file itself.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS makes this safe to run on every start, but it never alters tables
    /// that already exist. cached_products and cached_menu each hold a single row with id 1, and
    /// pending_menu_changes allows one row per entity_key.
    /// </summary>
    private void Initialize()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS local_sales(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    local_uuid TEXT NOT NULL UNIQUE,
    total REAL NOT NULL,
    subtotal REAL NOT NULL,
    payment_method TEXT NOT NULL,
    paid REAL NOT NULL,
    change_due REAL NOT NULL,
    sold_at TEXT NOT NULL,
    sync_status TEXT NOT NULL DEFAULT 'pending'
);
CREATE TABLE IF NOT EXISTS local_sale_items(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    size_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    size_name TEXT NOT NULL,
    qty INTEGER NOT NULL,
    unit_price REAL NOT NULL,
    line_total REAL NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES local_sales(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS cached_products(
    id INTEGER PRIMARY KEY,
    data TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS seen_orders(
    order_id INTEGER PRIMARY KEY,
    seen_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS local_settings(
    key TEXT PRIMARY KEY,
    value TEXT
);
CREATE TABLE IF NOT EXISTS cached_menu(
    id INTEGER PRIMARY KEY,
    data TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS pending_menu_changes(
    entity_key TEXT PRIMARY KEY,
    operation TEXT NOT NULL,
    payload TEXT NOT NULL,
    created_at TEXT NOT NULL
);
""";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The upsert on row 1 replaces the whole stored JSON; updated_at comes from datetime('now'),
    /// which is UTC.
    /// </summary>
    public void CacheProducts(JsonElement data)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO cached_products(id,data,updated_at)
VALUES(1,$data,datetime('now'))
ON CONFLICT(id) DO UPDATE SET data=excluded.data,updated_at=excluded.updated_at;
""";
        cmd.Parameters.AddWithValue("$data", data.GetRawText());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the row is missing or blank. Stored text that is not valid JSON makes
    /// JsonNode.Parse throw.
    /// </summary>
    public JsonNode? GetCachedProducts()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT data FROM cached_products WHERE id=1";
        string? text = cmd.ExecuteScalar()?.ToString();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    /// <summary>
    /// Writes the same single row as SaveLocalMenu, so a fresh server menu overwrites the local
    /// edits held in the cache. Queued changes are kept in their own table and are not affected.
    /// </summary>
    public void CacheMenu(JsonElement data)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO cached_menu(id,data,updated_at)
VALUES(1,$data,datetime('now'))
ON CONFLICT(id) DO UPDATE SET data=excluded.data,updated_at=excluded.updated_at;
""";
        cmd.Parameters.AddWithValue("$data", data.GetRawText());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// If nothing usable is cached, this returns an empty menu shaped like a server reply without
    /// saving it. Callers that modify it must call SaveLocalMenu to keep the result.
    /// </summary>
    public JsonObject GetLocalMenu()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT data FROM cached_menu WHERE id=1";
        string? text = cmd.ExecuteScalar()?.ToString();
        if (!string.IsNullOrWhiteSpace(text) &&
            JsonNode.Parse(text) is JsonObject cached)
        {
            return cached;
        }

        return new JsonObject
        {
            ["ok"] = true,
            ["products"] = new JsonArray()
        };
    }

    private void SaveLocalMenu(JsonObject root)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO cached_menu(id,data,updated_at)
VALUES(1,$data,datetime('now'))
ON CONFLICT(id) DO UPDATE SET data=excluded.data,updated_at=excluded.updated_at;
""";
        cmd.Parameters.AddWithValue("$data", root.ToJsonString());
        cmd.ExecuteNonQuery();
    }

    public JsonObject SaveLocalMenuProduct(JsonElement payload)
    {
        JsonObject root = GetLocalMenu();
        // A missing or non-array products value is replaced, and the next line attaches it so that
        // root and products refer to the same array.
        JsonArray products = root["products"] as JsonArray ?? new JsonArray();
        root["products"] = products;

        // An id of 0 marks a new product, which gets a negative id from the current Unix time in
        // milliseconds; for example, 1700000000000 becomes -1700000000000. Negative ids mark
        // products the server has not numbered yet. Editing an unsynced product passes its
        // negative id back in, and the search below finds it.
        long incomingId = ReadLong(payload, "id");
        long localId = incomingId == 0
            ? -DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            : incomingId;

        JsonObject? target = null;
        foreach (JsonNode? node in products)
        {
            if (node is JsonObject product &&
                product["id"]?.GetValue<long>() == localId)
            {
                target = product;
                break;
            }
        }

        if (incomingId > 0)
        {
            foreach (JsonNode? node in products)
            {
                if (node is JsonObject product &&
                    product["id"]?.GetValue<long>() == incomingId)
                {
                    target = product;
                    break;
                }
            }
        }

        // A product not found is created here and attached to products only at the end, which the
        // Parent check relies on.
        target ??= new JsonObject();
        target["id"] = localId;
        target["name"] = ReadString(payload, "name");
        target["description"] = ReadString(payload, "description");
        target["category"] = ReadString(payload, "category");
        target["active"] = ReadLong(payload, "active");
        target["sort_order"] = ReadLong(payload, "sort_order");

        // Precedence: non-blank image_data replaces the image, otherwise remove_image true clears
        // it, otherwise the existing image stays unchanged.
        string imageData = ReadString(payload, "image_data");
        bool removeImage = payload.TryGetProperty("remove_image", out var remove) &&
            remove.ValueKind == JsonValueKind.True;
        if (!string.IsNullOrWhiteSpace(imageData))
        {
            target["image"] = imageData;
        }
        else if (removeImage)
        {
            target["image"] = null;
        }

        // Sizes are always rebuilt from the payload, so a payload without a sizes array leaves the
        // product with none.
        JsonArray sizes = new();
        if (payload.TryGetProperty("sizes", out var sizesElement) &&
            sizesElement.ValueKind == JsonValueKind.Array)
        {
            int index = 0;
            foreach (JsonElement size in sizesElement.EnumerateArray())
            {
                index++;
                // A size the server already numbered keeps its id; a new one gets a negative id.
                long sizeId = ReadLong(size, "id");
                // With localId -1700000000000, a new second size gets -(1700000000000 + 2) =
                // -1700000000002. sort_order is the 0-based position of the size in the payload.
                sizes.Add(new JsonObject
                {
                    ["id"] = sizeId > 0 ? sizeId : -(Math.Abs(localId) + index),
                    ["name"] = ReadString(size, "name"),
                    ["price"] = ReadDouble(size, "price"),
                    ["active"] = ReadLong(size, "active"),
                    ["sort_order"] = index - 1
                });
            }
        }
        target["sizes"] = sizes;

        // Entries found in the array already have products as their parent, so only new objects
        // are appended.
        if (target.Parent == null)
        {
            products.Add(target);
        }

        SaveLocalMenu(root);

        // The queued payload is the raw request with id forced to the server id or 0 and _local_id
        // added. Because it is keyed by "product:" plus localId, a later save of the same unsynced
        // product replaces the earlier upsert instead of adding a second one.
        JsonObject change = JsonNode.Parse(payload.GetRawText()) as JsonObject ?? new JsonObject();
        change["id"] = incomingId > 0 ? incomingId : 0;
        change["_local_id"] = localId;
        QueueMenuChange(
            "product:" + localId,
            "upsert",
            change
        );
        return target;
    }

    /// <summary>
    /// The loop runs backwards so that RemoveAt does not shift entries it has yet to check, and it
    /// removes every entry with a matching id.
    /// </summary>
    public void DeleteLocalMenuProduct(long id)
    {
        JsonObject root = GetLocalMenu();
        JsonArray products = root["products"] as JsonArray ?? new JsonArray();
        for (int i = products.Count - 1; i >= 0; i--)
        {
            if (products[i] is JsonObject product &&
                product["id"]?.GetValue<long>() == id)
            {
                products.RemoveAt(i);
            }
        }
        root["products"] = products;
        SaveLocalMenu(root);

        // A negative id was never sent to the server, so its pending upsert is simply dropped and
        // no delete is queued. For a positive id, the queued delete replaces any pending upsert
        // under the same key.
        if (id < 0)
        {
            using var conn = Open();
            using var clear = conn.CreateCommand();
            clear.CommandText = "DELETE FROM pending_menu_changes WHERE entity_key=$key";
            clear.Parameters.AddWithValue("$key", "product:" + id);
            clear.ExecuteNonQuery();
            return;
        }

        QueueMenuChange(
            "product:" + id,
            "delete",
            new JsonObject { ["id"] = id }
        );
    }

    /// <summary>
    /// The upsert keeps at most one pending change per key. It also refreshes created_at, which
    /// moves a replaced change to the end of the order used by GetPendingMenuChanges.
    /// </summary>
    private void QueueMenuChange(string key, string operation, JsonObject payload)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO pending_menu_changes(entity_key,operation,payload,created_at)
VALUES($key,$op,$payload,datetime('now'))
ON CONFLICT(entity_key) DO UPDATE SET operation=excluded.operation,payload=excluded.payload,created_at=excluded.created_at;
""";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$op", operation);
        cmd.Parameters.AddWithValue("$payload", payload.ToJsonString());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// created_at has one-second resolution, so changes queued within the same second have no
    /// defined order between them. Each payload is parsed back into JSON for the caller.
    /// </summary>
    public JsonArray GetPendingMenuChanges()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT entity_key,operation,payload FROM pending_menu_changes ORDER BY created_at";
        using var reader = cmd.ExecuteReader();
        JsonArray changes = new();
        while (reader.Read())
        {
            changes.Add(new JsonObject
            {
                ["entity_key"] = reader.GetString(0),
                ["operation"] = reader.GetString(1),
                ["payload"] = JsonNode.Parse(reader.GetString(2))
            });
        }
        return changes;
    }

    /// <summary>
    /// For a key such as "product:-1700000000000" with a positive serverId, the text after
    /// "product:" parses to -1700000000000, and the cached product with that id takes the server
    /// id. The queue row is deleted in every case, including deletes and server ids of 0 or less.
    /// </summary>
    public void MarkMenuChangeSynced(string entityKey, long serverId)
    {
        if (serverId > 0 && entityKey.StartsWith("product:-", StringComparison.Ordinal) &&
            long.TryParse(entityKey.Substring("product:".Length), out long localId))
        {
            JsonObject root = GetLocalMenu();
            JsonArray products = root["products"] as JsonArray ?? new JsonArray();
            foreach (JsonNode? node in products)
            {
                if (node is JsonObject product &&
                    product["id"]?.GetValue<long>() == localId)
                {
                    product["id"] = serverId;
                }
            }
            SaveLocalMenu(root);
        }

        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM pending_menu_changes WHERE entity_key=$key";
        cmd.Parameters.AddWithValue("$key", entityKey);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The uuid is made here, not taken from the input, and it is the key MarkSynced uses later.
    /// Header and items are written in one transaction, so either the whole sale is stored or none
    /// of it is.
    /// </summary>
    public JsonObject SaveSale(JsonElement sale)
    {
        string uuid = Guid.NewGuid().ToString();
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        try
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
INSERT INTO local_sales(local_uuid,total,subtotal,payment_method,paid,change_due,sold_at,sync_status)
VALUES($uuid,$total,$subtotal,$method,$paid,$change,$soldAt,'pending');
""";
                cmd.Parameters.AddWithValue("$uuid", uuid);
                cmd.Parameters.AddWithValue("$total", ReadDouble(sale, "total"));
                cmd.Parameters.AddWithValue("$subtotal", ReadDouble(sale, "subtotal"));
                cmd.Parameters.AddWithValue("$method", ReadString(sale, "payment_method"));
                cmd.Parameters.AddWithValue("$paid", ReadDouble(sale, "paid"));
                cmd.Parameters.AddWithValue("$change", ReadDouble(sale, "change_due"));
                cmd.Parameters.AddWithValue("$soldAt", ReadString(sale, "sold_at"));
                cmd.ExecuteNonQuery();
            }

            // last_insert_rowid on the same connection returns the id of the header row just
            // inserted, which links the item rows to it.
            long saleId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT last_insert_rowid();";
                saleId = Convert.ToInt64(cmd.ExecuteScalar());
            }

            // A sale with no items array is stored with no items. Missing fields fall back to 0 or
            // an empty string through the Read helpers.
            if (sale.TryGetProperty("items", out JsonElement items) &&
                items.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in items.EnumerateArray())
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = """
INSERT INTO local_sale_items(sale_id,product_id,size_id,name,size_name,qty,unit_price,line_total)
VALUES($saleId,$productId,$sizeId,$name,$sizeName,$qty,$unitPrice,$lineTotal);
""";
                    cmd.Parameters.AddWithValue("$saleId", saleId);
                    cmd.Parameters.AddWithValue("$productId", ReadLong(item, "product_id"));
                    cmd.Parameters.AddWithValue("$sizeId", ReadLong(item, "size_id"));
                    cmd.Parameters.AddWithValue("$name", ReadString(item, "name"));
                    cmd.Parameters.AddWithValue("$sizeName", ReadString(item, "size_name"));
                    cmd.Parameters.AddWithValue("$qty", ReadLong(item, "qty"));
                    cmd.Parameters.AddWithValue("$unitPrice", ReadDouble(item, "unit_price"));
                    cmd.Parameters.AddWithValue("$lineTotal", ReadDouble(item, "line_total"));
                    cmd.ExecuteNonQuery();
                }
            }

            tx.Commit();
            return new JsonObject { ["local_uuid"] = uuid, ["sale_id"] = saleId };
        }
        catch
        {
            // Rolls back the partial header and items, then rethrows the original exception to the
            // caller.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Only rows still marked pending are returned, in insertion order, each with its items nested
    /// under "items".
    /// </summary>
    public JsonArray GetPendingSales()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM local_sales WHERE sync_status='pending' ORDER BY id";
        using var reader = cmd.ExecuteReader();

        JsonArray sales = new();
        // Headers are collected and the reader is closed before any item query runs on the same
        // connection.
        var rows = new List<(long id, JsonObject sale)>();
        while (reader.Read())
        {
            var sale = new JsonObject
            {
                ["id"] = reader.GetInt64(reader.GetOrdinal("id")),
                ["local_uuid"] = reader.GetString(reader.GetOrdinal("local_uuid")),
                ["total"] = reader.GetDouble(reader.GetOrdinal("total")),
                ["subtotal"] = reader.GetDouble(reader.GetOrdinal("subtotal")),
                ["payment_method"] = reader.GetString(reader.GetOrdinal("payment_method")),
                ["paid"] = reader.GetDouble(reader.GetOrdinal("paid")),
                ["change_due"] = reader.GetDouble(reader.GetOrdinal("change_due")),
                ["sold_at"] = reader.GetString(reader.GetOrdinal("sold_at")),
                ["sync_status"] = reader.GetString(reader.GetOrdinal("sync_status")),
                ["items"] = new JsonArray()
            };
            rows.Add((reader.GetInt64(reader.GetOrdinal("id")), sale));
        }
        reader.Close();

        foreach (var pair in rows)
        {
            using var itemCmd = conn.CreateCommand();
            itemCmd.CommandText = """
SELECT product_id,size_id,name,size_name,qty,unit_price,line_total
FROM local_sale_items WHERE sale_id=$saleId ORDER BY id
""";
            itemCmd.Parameters.AddWithValue("$saleId", pair.id);
            using var itemReader = itemCmd.ExecuteReader();
            // The cast always succeeds because every sale object above is built with an items
            // array.
            var items = (JsonArray)pair.sale["items"]!;
            while (itemReader.Read())
            {
                items.Add(new JsonObject
                {
                    ["product_id"] = itemReader.GetInt64(0),
                    ["size_id"] = itemReader.GetInt64(1),
                    ["name"] = itemReader.GetString(2),
                    ["size_name"] = itemReader.GetString(3),
                    ["qty"] = itemReader.GetInt64(4),
                    ["unit_price"] = itemReader.GetDouble(5),
                    ["line_total"] = itemReader.GetDouble(6)
                });
            }
            sales.Add(pair.sale);
        }

        return sales;
    }

    /// <summary>
    /// Only the status changes; the sale and its items stay in the file. An unknown uuid updates no
    /// rows.
    /// </summary>
    public void MarkSynced(string uuid)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE local_sales SET sync_status='synced' WHERE local_uuid=$uuid";
        cmd.Parameters.AddWithValue("$uuid", uuid);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Any row found means the order was seen; ExecuteScalar returns null when there is none.
    /// </summary>
    public bool IsOrderSeen(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM seen_orders WHERE order_id=$id LIMIT 1";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// INSERT OR IGNORE makes repeated calls harmless and keeps the seen_at from the first call.
    /// </summary>
    public void MarkOrderSeen(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO seen_orders(order_id,seen_at) VALUES($id,datetime('now'))";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts local sales whether synced or not, comparing date(sold_at) with today's local date. A
    /// sold_at that SQLite's date() cannot read yields NULL and is left out. The aggregate always
    /// returns exactly one row, and COALESCE turns an empty day into a total of 0.
    /// </summary>
    public JsonObject GetLocalToday()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT COALESCE(SUM(total),0) total, COUNT(*) qty
FROM local_sales
WHERE date(sold_at)=date('now','localtime')
""";
        using var reader = cmd.ExecuteReader();
        reader.Read();
        return new JsonObject
        {
            ["total"] = reader.GetDouble(0),
            ["qty"] = reader.GetInt64(1)
        };
    }

    /// <summary>
    /// A missing or null property gives an empty string. Other values become their text, so the
    /// number 5 becomes "5".
    /// </summary>
    private static string ReadString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.ToString()
            : string.Empty;

    /// <summary>
    /// Only JSON integers count: a string "5", the number 5.5 or true all give 0.
    /// </summary>
    private static long ReadLong(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out long n) ? n : 0;

    /// <summary>
    /// Accepts JSON numbers or numeric strings read with invariant culture, so "12.50" gives 12.5
    /// and "1,234.5" gives 1234.5. A missing, null or unparsable value gives 0.
    /// </summary>
    private static double ReadDouble(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double n)) return n;
        return double.TryParse(value.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out n) ? n : 0;
    }
}

/*
 * Checks Helpers LINQ to SQL extras against entities mapped by attributes: indexes from column
 * selectors and from foreign-key associations, a schema model with an MD5 hash, and column-wise
 * cloning. Each test gets a new in-memory SQLite database on one connection, with the tables
 * created by hand to match the mapping.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using Helpers;
using Helpers.Data.Linq;
using Helpers.DatabaseSchema;
using Mono.Data.Sqlite;
using Xunit;

[Table(Name = "Customers")]
public class Customer
{
	[Column(IsPrimaryKey = true)] public int Id { get; set; }
	[Column(Name = "customer_name")] public string Name { get; set; }
	[Column] public string City { get; set; }
	/// <summary>
	/// Not marked as a column, so it stays out of the schema and out of clones.
	/// </summary>
	public string Note { get; set; }
}

[Table(Name = "Orders")]
public class Order
{
	EntityRef<Customer> customer;
	[Column(IsPrimaryKey = true)] public int Id { get; set; }
	[Column(Name = "customer_id")] public int CustomerId { get; set; }
	[Column] public int Total { get; set; }
	/// <summary>
	/// This foreign-key association on customer_id is what the association index test expects an
	/// index for.
	/// </summary>
	[Association(Storage = "customer", ThisKey = "CustomerId", OtherKey = "Id", IsForeignKey = true)]
	public Customer Customer { get { return customer.Entity; } set { customer.Entity = value; } }
}

public class Shop : DataContext
{
	public Table<Customer> Customers;
	public Table<Order> Orders;
	public Shop(SqliteConnection c) : base(c) { }
}

/// <summary>
/// Maps Customers alone, so its schema, and so its hash, must differ from Shop's.
/// </summary>
public class CustomersOnly : DataContext
{
	public Table<Customer> Customers;
	public CustomersOnly(SqliteConnection c) : base(c) { }
}

/// <summary>
/// LINQ to SQL helpers on Mono's System.Data.Linq over an in-memory SQLite database.
/// </summary>
public class LinqToSqlTests : IDisposable
{
	/// <summary>
	/// An in-memory database lives only while this connection is open; xUnit makes a new instance
	/// per test, so each test starts empty.
	/// </summary>
	readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
	readonly Shop db;

	public LinqToSqlTests()
	{
		connection.Open();
		db = new Shop(connection);
		db.ExecuteCommand("CREATE TABLE Customers (Id INTEGER PRIMARY KEY, customer_name TEXT, City TEXT)");
		db.ExecuteCommand("CREATE TABLE Orders (Id INTEGER PRIMARY KEY, customer_id INTEGER, Total INTEGER)");
	}

	public void Dispose() { connection.Dispose(); }

	string[] indexes()
	{
		var list = new List<string>();
		// ORDER BY name keeps the list stable for the exact comparison below.
		using (var cmd = new SqliteCommand("SELECT sql FROM sqlite_master WHERE type = 'index' ORDER BY name", connection))
		using (var r = cmd.ExecuteReader())
			while (r.Read())
				list.Add(r.GetString(0));
		return list.ToArray();
	}

	[Fact]
	public void Indexes_over_mapped_columns()
	{
		db.CreateIndex<Customer>("by_city", c => c.City, c => c.Name);
		db.CreateUniqueIndex<Order>(o => o.CustomerId, o => o.Total);
		var sql = indexes();
		// Selectors give mapped column names, so Name becomes [customer_name].
		Assert.Contains("CREATE INDEX [by_city] on [Customers]([City],[customer_name])", sql);
		// With no name given, the index name is expected to begin with idx_.
		Assert.Contains(sql, s => s.StartsWith("CREATE UNIQUE INDEX [idx_") && s.EndsWith("on [Orders]([customer_id],[Total])"));

		db.ExecuteCommand("INSERT INTO Orders (Id, customer_id, Total) VALUES ({0}, {1}, {2})", 1, 1, 10);
		// The row repeats customer 1 and total 10, so the unique index rejects it; ThrowsAny
		// accepts whatever exception type the provider raises.
		Assert.ThrowsAny<Exception>(() => db.ExecuteCommand("INSERT INTO Orders (Id, customer_id, Total) VALUES ({0}, {1}, {2})", 2, 1, 10));
	}

	[Fact]
	public void Association_indexes()
	{
		// Only Orders has a foreign-key association, so one index on customer_id is expected,
		// numbered from 0.
		Assert.Equal(new[] { "CREATE INDEX IDX_Orders_0 ON [Orders]([customer_id])" }, db.GenerateIndexesSQL());
		db.AutoCreateIndexes();
		Assert.Equal(new[] { "CREATE INDEX IDX_Orders_0 ON [Orders]([customer_id])" }, indexes());
	}

	[Fact]
	public void Schema_from_the_mapping()
	{
		var schema = DatabaseSchema.FromDataContext(db);
		Assert.Equal(new[] { "Customers", "Orders" }, schema.Tables.Select(t => t.TableName));
		// Columns come by property name, sorted: City, Id, Name rather than the declared Id, Name,
		// City.
		Assert.Equal(new[] { "City", "Id", "Name" }, schema.Tables[0].Columns.Select(c => c.Name));
		Assert.Contains("<Table Name=\"Orders\">", DatabaseSchema.DataContextToXml(db));

		var hash = schema.GetMD5Hash();
		Assert.Matches("^[0-9A-F]{32}$", hash);
		// A second context with the same mapping must give the same hash.
		Assert.Equal(hash, DatabaseSchema.FromDataContext(new Shop(connection)).GetMD5Hash());
		Assert.NotEqual(hash, DatabaseSchema.FromDataContext(new CustomersOnly(connection)).GetMD5Hash());
	}

	[Fact]
	public void Clone_copies_mapped_columns()
	{
		var c = new Customer { Id = 5, Name = "Ann", City = "Kyiv", Note = "not mapped" };
		var same = CloneColumns.Clone(c, CloneBehavior.SkipAssociations);
		Assert.Equal(new object[] { 5, "Ann", "Kyiv", null }, new object[] { same.Id, same.Name, same.City, same.Note });
		// With false the primary key is expected to stay at its default, 0.
		Assert.Equal(0, CloneColumns.Clone(c, CloneBehavior.SkipAssociations, false).Id);

		var o = new Order { Id = 1, CustomerId = 5, Total = 3, Customer = c };
		Assert.Null(CloneColumns.Clone(o, CloneBehavior.SkipAssociations).Customer);
		// CopyAssociations copies the reference, not a new Customer.
		Assert.Same(c, CloneColumns.Clone(o, CloneBehavior.CopyAssociations).Customer);

		// CloneAll keeps the order, makes new objects and skips associations.
		var all = CloneColumns.CloneAll(new[] { o, new Order { Id = 2 } }).ToArray();
		Assert.Equal(new[] { 1, 2 }, all.Select(x => x.Id));
		Assert.NotSame(o, all[0]);
		Assert.Null(all[0].Customer);
	}
}

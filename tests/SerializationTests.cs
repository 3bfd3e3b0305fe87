/*
 * Round-trips objects through the Helpers compression and serialization classes. The theory runs
 * every compression type with every serializer on a small graph with a shared node and a cycle;
 * the facts check implicit conversions, default values, a compressed stream of items, and the
 * Binary, Deflate, DCS and XML helpers.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Helpers;
using Helpers.Serialization;
using Helpers.Xml;
using Xunit;

[DataContract]
public class Node
{
	[DataMember] public string Name { get; set; }
	[DataMember] public Node Next { get; set; }
	[DataMember] public Node Other { get; set; }
}

public class SerializationTests
{
	class Params : ICompressionParameters
	{
		public CompressionType CompressionType { get; set; }
		public SerializerType SerializerType { get; set; }
	}

	/// <summary>
	/// Pairs every enum value with every other from Enum.GetValues, so a new compression or
	/// serializer kind is tested with no change here.
	/// </summary>
	public static TheoryData<CompressionType, SerializerType> AllKinds()
	{
		var d = new TheoryData<CompressionType, SerializerType>();
		foreach (CompressionType c in Enum.GetValues(typeof(CompressionType)))
			foreach (SerializerType s in Enum.GetValues(typeof(SerializerType)))
				d.Add(c, s);
		return d;
	}

	[Theory]
	[MemberData(nameof(AllKinds))]
	public void CompressedObject_round_trip_keeps_shared_references_and_cycles(CompressionType ct, SerializerType st)
	{
		var b = new Node { Name = new string('b', 500) };
		var a = new Node { Name = "a", Next = b, Other = b };
		// a.Next and a.Other both point to b and b.Next points back to a, so references must be
		// kept for the graph to come back the same.
		b.Next = a;

		var co = CompressedObject.From(a, ct, st);
		var back = co.Value;

		Assert.Equal(ct, co.CompressionType);
		Assert.Equal("a", back.Name);
		Assert.Equal(b.Name, back.Next.Name);
		Assert.Same(back.Next, back.Other);
		Assert.Same(back, back.Next.Next);
		if (ct != CompressionType.None)
			Assert.True(co.Raw.Length < 500);
	}

	[Fact]
	public void CompressedObject_conversions_parameters_and_default()
	{
		// Converting from a plain value is expected to choose Deflate and Binary.
		CompressedObject<string> co = "hello";
		Assert.Equal(CompressionType.Deflate, co.CompressionType);
		Assert.Equal(SerializerType.Binary, co.SerializerType);
		string s = co;
		Assert.Equal("hello", s);
		Assert.Equal("hello", co.ToString());

		var p = new Params { CompressionType = CompressionType.LZMA, SerializerType = SerializerType.Xml };
		var lz = CompressedObject.From(new[] { 1, 2, 3 }, p);
		Assert.Equal(CompressionType.LZMA, lz.CompressionType);
		Assert.Equal(SerializerType.Xml, lz.SerializerType);
		Assert.Equal(new[] { 1, 2, 3 }, lz.Value);

		// Value on the type's default gives default(T), null for string and 0 for int, instead of
		// throwing.
		Assert.Null(default(CompressedObject<string>).Value);
		Assert.Equal(0, default(CompressedObject<int>).Value);
	}

	[Fact]
	public void CompressedStreamOfObjects_gives_items_back_in_order()
	{
		var data = Enumerable.Range(0, 50).Select(i => "item" + i).ToArray();
		var cs = CompressedStreamOfObjects.Create(data);
		Assert.Equal(50, cs.Count);
		Assert.True(cs.CompressedSize > 0);
		Assert.Equal(data, cs.Items.ToArray());

		// An array converts implicitly, and items come back in the given order, not sorted.
		CompressedStreamOfObjects<int> ints = new[] { 3, 1, 2 };
		Assert.Equal(new[] { 3, 1, 2 }, ints.Items);
	}

	[Fact]
	public void Binary_Deflate_DCS_and_Xml_helpers()
	{
		var n = new Node { Name = "x" };
		Assert.Equal("x", BinaryDataContractSerializer.Unserialize<Node>(BinaryDataContractSerializer.Serialize(n)).Name);
		Assert.Equal("x", BinaryDataContractSerializer.Unserialize<Node>(BinaryDataContractSerializer.Serialize(n, typeof(Node))).Name);

		var text = new string('z', 1000);
		var packed = Deflate.Serialize(text);
		// 1000 identical characters are expected to pack below 100 bytes.
		Assert.True(packed.Length < 100);
		Assert.Equal(text, Deflate.Unserialize<string>(packed));

		Assert.Contains("<Name>x</Name>", DCS.Serialize(n));

		Assert.Contains("<Name>x</Name>", n.ToXml());
		// ToXml on a null reference gives null.
		Assert.Null(((Node)null).ToXml());

		GenericMessage<int> gm = 5;
		int v = gm;
		Assert.Equal(5, v);
	}
}

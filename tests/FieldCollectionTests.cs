/*
 * Checks that FieldCollection writes to a stream and reads back to an equal collection, that
 * merging keeps the values already present, that equality ignores field order and decimal scale,
 * and that a damaged stream or an oversized string is refused with ArgumentException.
 */
using System;
using System.Globalization;
using System.IO;
using Ixdara.Vault.Common;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    public class FieldCollectionTests
    {
        /// <summary>
        /// One field of each value kind, including null SaleItem and CurrencyAmount values,
        /// decimal.MinValue and a decimal with a trailing zero.
        /// </summary>
        private static FieldCollection EveryType()
        {
            FieldCollection fields = new FieldCollection();
            fields.SetField("Int", -42);
            fields.SetField("String", "Grüße, world");
            fields.SetField("Bool", true);
            fields.SetField("DateTime", new DateTime(2026, 12, 10, 15, 30, 1, 250));
            fields.SetField("Currency", new CurrencyAmount("AUD", 12.345m));
            fields.SetField("Item", new SaleItem("WIDGET", "KG", 1.5m, 30m));
            fields.SetField("PlainItem", SaleItem.GeneralGoodsAndServices(7.25m));
            fields.SetField("Decimal", -79228162514264337593543950335m);
            fields.SetField("Scaled", 2.50m);
            fields.SetField("NoItem", (SaleItem)null);
            fields.SetField("NoAmount", (CurrencyAmount)null);
            return fields;
        }

        private static byte[] ToBytes(FieldCollection fields)
        {
            MemoryStream stream = new MemoryStream();
            fields.Write(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// A stream that gives one byte a read, as a network stream may.
        /// </summary>
        private class OneByteAReadStream : MemoryStream
        {
            public OneByteAReadStream(byte[] bytes) : base(bytes) { }

            /// <summary>
            /// Caps every read at one byte, so the test passes only if FieldCollection keeps
            /// reading until it has all the bytes it needs rather than trusting a single Read.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 1));
            }
        }

        [Fact]
        public void EveryFieldTypeReadsBackEqual()
        {
            FieldCollection fields = EveryType();

            FieldCollection read = new FieldCollection(new MemoryStream(ToBytes(fields)));

            Assert.Equal(fields, read);
            // An item from GeneralGoodsAndServices reads back with a null ProductCode, not an
            // empty string.
            Assert.Null(read.GetField<SaleItem>("PlainItem").ProductCode);
            // The decimal keeps its scale through the stream: 2.50m comes back printing "2.50",
            // not "2.5".
            Assert.Equal("2.50", read.GetField<decimal>("Scaled").ToString(CultureInfo.InvariantCulture));
            Assert.Equal(fields, new FieldCollection(new OneByteAReadStream(ToBytes(fields))));
        }

        [Fact]
        public void MergeKeepsExistingValuesAndEqualityComparesThem()
        {
            FieldCollection fields = new FieldCollection();
            fields.SetField("TxID", "A");
            FieldCollection additional = new FieldCollection();
            additional.SetField("TxID", "B");
            additional.SetField("CashAmount", 5m);

            // TxID is in both collections: "A" stays and "B" is dropped, while CashAmount, which
            // only the other collection has, is added.
            fields.MergeFields(additional);

            Assert.Equal("A", fields.GetField<string>("TxID"));
            Assert.Equal(5m, fields.GetField<decimal>("CashAmount"));
            Assert.NotEqual(additional, fields);
            additional.SetField("TxID", "A");
            Assert.Equal(additional, fields);
            FieldCollection reordered = new FieldCollection();
            // 5.0m against 5m: the collections stay equal and hash alike, because decimal equality
            // ignores scale and the field order differs from fields.
            reordered.SetField("CashAmount", 5.0m);
            reordered.SetField("TxID", "A");
            Assert.Equal(fields, reordered);
            Assert.Equal(fields.GetHashCode(), reordered.GetHashCode());
        }

        [Fact]
        public void ABadStreamIsRefused()
        {
            byte[] bytes = ToBytes(EveryType());
            byte[] truncated = new byte[bytes.Length - 3];
            Array.Copy(bytes, truncated, truncated.Length);
            byte[] unknownType = (byte[])bytes.Clone();
            // The third byte is set to 99, which the reader is expected to refuse.
            unknownType[2] = 99;

            Assert.Throws<ArgumentException>(() => new FieldCollection(new MemoryStream(truncated)));
            Assert.Throws<ArgumentException>(() => new FieldCollection(new MemoryStream(unknownType)));
            FieldCollection tooLong = new FieldCollection();
            // Refusal here comes from Write, not the reader: a 32768-character string throws
            // ArgumentException when written.
            tooLong.SetField("Text", new string('x', 32768));
            Assert.Throws<ArgumentException>(() => ToBytes(tooLong));
        }
    }
}

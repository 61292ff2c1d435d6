/*
 * Checks three helpers from the GardaZo.POD library. ByteArray appends, copies, compares and
 * prints as hex. RealTimeClock applies a static offset and measures time from a per-thread mark.
 * Password derives keys and cipher algorithms from a password and a salt.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GardaZo.POD;
using GardaZo.POD.Crypto;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    public class FrameworkTests
    {
        [Fact]
        public void ByteArraysAppendCopyCompareAndShowAsHex()
        {
            ByteArray bytes = new ByteArray(new byte[] { 0x0A });
            bytes.Append(0x1B);
            bytes.Append(0xFF, 2);
            bytes.Append(new ByteArray(new byte[] { 0x00, 0x7F }));
            ByteArray target = new ByteArray(4, 0xEE);

            // Trace: bytes is 0A 1B FF FF 00 7F. SubArray(2, 3) gives FF FF 00, and CopyInto
            // writes those 3 bytes from offset 0 into target at offset 1. Target EE EE EE EE
            // therefore becomes EE FF FF 00.
            bytes.SubArray(2, 3).CopyInto(target, 3, 0, 1);

            Assert.Equal("0A1BFFFF007F", bytes.ToString());
            Assert.Equal(new ByteArray(new byte[] { 0xEE, 0xFF, 0xFF, 0x00 }), target);
            Assert.True(target.Equals(new byte[] { 0xEE, 0xFF, 0xFF, 0x00 }));
            Assert.False(target.Equals(new ByteArray(new byte[] { 0xEE, 0xFF, 0xFF })));
            // HashSet lookup finds a separate instance, so GetHashCode follows the bytes, not the
            // reference.
            Assert.Contains(new ByteArray(new byte[] { 0xEE, 0xFF, 0xFF, 0x00 }), new HashSet<ByteArray> { target });
        }

        [Fact]
        public void TheClockShiftsByItsDeltaAndMeasuresFromItsMark()
        {
            Exception beforeMark = null;
            // A new thread that has never called Mark gets InvalidOperationException from
            // MarkDuration.
            Thread fresh = new Thread(() =>
            {
                try { Console.WriteLine(RealTimeClock.MarkDuration); }
                catch (Exception ex) { beforeMark = ex; }
            });
            fresh.Start();
            fresh.Join();
            Assert.IsType<InvalidOperationException>(beforeMark);
            // Delta is shared static state, so the finally block puts it back to zero for the rest
            // of the tests; the asserts allow a minute either side of two hours.
            RealTimeClock.Delta = TimeSpan.FromHours(2);
            try
            {
                Assert.InRange(RealTimeClock.Now - DateTime.Now, TimeSpan.FromMinutes(119), TimeSpan.FromMinutes(121));
                Assert.InRange(RealTimeClock.UtcNow - DateTime.UtcNow, TimeSpan.FromMinutes(119), TimeSpan.FromMinutes(121));
            }
            finally
            {
                RealTimeClock.Delta = TimeSpan.Zero;
            }

            RealTimeClock.Mark();
            // MeasureDuration hands its second argument, 200, to the action as context, here a
            // sleep of 200 ms.
            TimeSpan measured = RealTimeClock.MeasureDuration(context => Thread.Sleep((int)context), 200);

            Assert.InRange(measured, TimeSpan.FromMilliseconds(190), TimeSpan.FromSeconds(5));
            Assert.True(RealTimeClock.MarkDurationInRange(TimeSpan.FromSeconds(0.2), 1.0));
        }

        /// <summary>
        /// GenerateKey gives the same bytes for the same password, salt, length and iteration
        /// count, and other bytes for another salt. GenerateAlgorithm with AES256 gives a 256-bit
        /// key. The overload without a cipher type decrypts that output, so it must derive the same
        /// key and IV.
        /// </summary>
        [Fact]
        public void PasswordsGiveTheSameKeyForTheSameSaltAndAnAESAlgorithm()
        {
            ByteArray salt = new ByteArray(Encoding.ASCII.GetBytes("saltsalt"));
            ByteArray key = Password.GenerateKey("secret", salt, 32, 1000);
            byte[] plain = Encoding.UTF8.GetBytes("4564456445644564");

            Assert.Equal(key, Password.GenerateKey("secret", salt, 32, 1000));
            Assert.NotEqual(key, Password.GenerateKey("secret", new ByteArray(Encoding.ASCII.GetBytes("pepper!!")), 32, 1000));
            SymmetricAlgorithm algorithm = Password.GenerateAlgorithm("secret", salt, CipherType.AES256);
            Assert.Equal(256, algorithm.KeySize);
            byte[] cipher = algorithm.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            Assert.NotEqual(plain, cipher);
            Assert.Equal(plain, Password.GenerateAlgorithm("secret", salt).CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
        }
    }
}

/*
 * Stand-in for iTextSharp 5 (not the real library): the standard security handler (PDF 1.7, 7.6.3),
 * revisions 2 to 4: RC4 with 40 to 128 bit keys and AES-128 (crypt filters /V2, /AESV2, /Identity).
 * The reader authenticates a password and decrypts; the writers encrypt with the same keys.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace iTextSharp.text.pdf
{
    public partial class PdfEncryption
    {
        private const int NONE = 0, RC4 = 1, AES = 2;
        private static readonly byte[] Padding = {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A };

        private int revision, keyLength, strMethod, stmMethod, permissions;
        private byte[] key, oValue, uValue, documentId;
        private bool encryptMetadata = true;

        public bool EncryptMetadata { get { return encryptMetadata; } }

        /// <summary>Reads an /Encrypt dictionary of the standard handler and authenticates the password,
        /// first as the owner password (the user password is recovered from /O), then as the user password.</summary>
        internal PdfEncryption(PdfDictionary enc, byte[] id, byte[] password, out bool isOwner)
        {
            // Only the standard handler is accepted, so any other /Filter throws. iTextSharp's
            // reader also opens public-key (/Adobe.PubSec) encryption when given a certificate and
            // its key.
            if (enc == null || !PdfName.STANDARD.Equals(enc.GetAsName(PdfName.FILTER)))
                throw new InvalidPdfException("Only the standard security handler is supported.");
            int v = Num(enc, PdfName.V, 0);
            revision = Num(enc, PdfName.R, 2);
            // Revisions above 4 are refused, so AES-256 documents throw here, unlike iTextSharp 5,
            // which can read AES-256 encryption.
            if (revision < 2 || revision > 4) throw new InvalidPdfException("Unsupported security handler revision " + revision + ".");
            keyLength = v == 4 ? 16 : v >= 2 ? Num(enc, PdfName.LENGTH, 40) / 8 : 5;
            strMethod = stmMethod = RC4;
            if (v == 4)
            {
                strMethod = Method(enc, enc.GetAsName(PdfName.STRF));
                stmMethod = Method(enc, enc.GetAsName(PdfName.STMF));
                PdfBoolean em = enc.GetAsBoolean(PdfName.ENCRYPTMETADATA);
                encryptMetadata = em == null || em.BooleanValue;
            }
            oValue = Head(enc.GetAsString(PdfName.O).GetOriginalBytes(), 32);
            uValue = Head(enc.GetAsString(PdfName.U).GetOriginalBytes(), 32);
            permissions = unchecked((int)enc.GetAsNumber(PdfName.P).LongValue);
            documentId = id;
            byte[] user = DecodeOwner(password);
            isOwner = Authenticate(user);
            if (!isOwner && !Authenticate(password))
                throw new BadPasswordException(error_messages.MessageLocalization.GetComposedMessage("bad.user.password"));
        }

        /// <summary>New keys for writing: revision 3, RC4 with a 128 bit key when strength is true, else revision 2,
        /// RC4 40 bit. An empty owner password is replaced by a random one.</summary>
        private PdfEncryption(byte[] id, byte[] user, byte[] owner, int permissions, bool strength)
        {
            revision = strength ? 3 : 2;
            keyLength = strength ? 16 : 5;
            strMethod = stmMethod = RC4;
            documentId = id;
            this.permissions = unchecked(permissions | (int)0xFFFFF0C0) & ~3;
            if (owner == null || owner.Length == 0) owner = RandomBytes(16);
            oValue = Chain(OwnerKey(owner), Pad(user), true);
            key = ComputeKey(user);
            uValue = ComputeU(key);
        }

        /// <summary>The /ID a new encryption is made for (the first string keeps the reader's, if it had one).</summary>
        internal PdfArray FileId;

        /// <summary>For PdfEncryptor: new keys for a document read by reader, with a new /ID.</summary>
        internal static PdfEncryption ForNewPasswords(PdfReader reader, byte[] user, byte[] owner, int permissions, bool strength)
        {
            PdfArray old = reader.Trailer.GetAsArray(PdfName.ID);
            PdfString first = old != null && old.Size > 0 ? old.GetAsString(0) : null;
            byte[] id0 = first == null ? RandomBytes(16) : first.GetOriginalBytes();
            PdfEncryption e = new PdfEncryption(id0, user, owner, permissions, strength);
            e.FileId = new PdfArray(new PdfString(id0, true));
            e.FileId.Add(new PdfString(RandomBytes(16), true));
            return e;
        }

        /// <summary>The /Encrypt dictionary of new keys.</summary>
        internal PdfDictionary GetEncryptionDictionary()
        {
            PdfDictionary d = new PdfDictionary();
            d.Put(PdfName.FILTER, PdfName.STANDARD);
            d.Put(PdfName.V, new PdfNumber(revision == 2 ? 1 : 2));
            d.Put(PdfName.R, new PdfNumber(revision));
            d.Put(PdfName.LENGTH, new PdfNumber(keyLength * 8));
            d.Put(PdfName.O, new PdfString(oValue, true));
            d.Put(PdfName.U, new PdfString(uValue, true));
            d.Put(PdfName.P, new PdfNumber(permissions));
            return d;
        }

        /// <summary>False for objects written in clear: xref streams, and /Metadata streams when /EncryptMetadata is false.</summary>
        internal bool Encrypts(PdfObject obj)
        {
            PdfObject type = obj is PdfStream ? ((PdfStream)obj).Get(PdfName.TYPE) : null;
            return !PdfName.XREF.Equals(type) && (encryptMetadata || !PdfName.METADATA.Equals(type));
        }

        private static int Num(PdfDictionary d, PdfName k, int dflt)
        {
            PdfNumber n = d.GetAsNumber(k);
            return n == null ? dflt : n.IntValue;
        }

        private static int Method(PdfDictionary enc, PdfName filter)
        {
            if (filter == null || PdfName.IDENTITY.Equals(filter)) return NONE;
            PdfDictionary cf = enc.GetAsDict(PdfName.CF);
            PdfDictionary f = cf == null ? null : cf.GetAsDict(filter);
            PdfName cfm = f == null ? null : f.GetAsName(PdfName.CFM);
            if (PdfName.AESV2.Equals(cfm)) return AES;
            if (PdfName.V2.Equals(cfm)) return RC4;
            if (cfm == null || cfm.Value == "None") return NONE;
            throw new InvalidPdfException("Unsupported crypt filter " + cfm + ".");
        }

        private bool Authenticate(byte[] userPassword)
        {
            byte[] k = ComputeKey(userPassword);
            byte[] u = ComputeU(k);
            int n = revision == 2 ? 32 : 16;
            for (int i = 0; i < n; i++) if (u[i] != uValue[i]) return false;
            key = k;
            return true;
        }

        // ---------------------------------------------------------------- algorithms 2 to 5 of 7.6.3

        private byte[] ComputeKey(byte[] userPassword)
        {
            byte[] p = BitConverter.GetBytes(permissions);
            if (!BitConverter.IsLittleEndian) Array.Reverse(p);
            byte[] meta = revision >= 4 && !encryptMetadata ? new byte[] { 0xFF, 0xFF, 0xFF, 0xFF } : new byte[0];
            byte[] h = Md5(Pad(userPassword), oValue, p, documentId, meta);
            if (revision >= 3) for (int i = 0; i < 50; i++) h = Md5(Head(h, keyLength));
            return Head(h, keyLength);
        }

        private byte[] ComputeU(byte[] k)
        {
            if (revision == 2) return Rc4(k, Padding);
            byte[] u = new byte[32];
            Array.Copy(Chain(k, Md5(Padding, documentId), true), u, 16);
            return u;
        }

        /// <summary>The RC4 key made from the owner password (algorithm 3, steps a to d).</summary>
        private byte[] OwnerKey(byte[] owner)
        {
            byte[] h = Md5(Pad(owner));
            if (revision >= 3) for (int i = 0; i < 50; i++) h = Md5(h);
            return Head(h, keyLength);
        }

        /// <summary>The user password hidden in /O, taking the password as the owner password (algorithm 7).</summary>
        private byte[] DecodeOwner(byte[] owner)
        {
            return Chain(OwnerKey(owner), oValue, false);
        }

        /// <summary>RC4 with the key, then for revision 3 and later 19 more times with the key XORed with 1..19
        /// (backwards when decrypting).</summary>
        private byte[] Chain(byte[] k, byte[] data, bool forward)
        {
            if (revision == 2) return Rc4(k, data);
            byte[] x = data, ki = new byte[k.Length];
            for (int s = 0; s < 20; s++)
            {
                int i = forward ? s : 19 - s;
                for (int j = 0; j < k.Length; j++) ki[j] = (byte)(k[j] ^ i);
                x = Rc4(ki, x);
            }
            return x;
        }

        // ---------------------------------------------------------------- strings and streams

        /// <summary>The key of one object (algorithm 1).</summary>
        private byte[] ObjectKey(int num, int gen, bool aes)
        {
            byte[] ng = { (byte)num, (byte)(num >> 8), (byte)(num >> 16), (byte)gen, (byte)(gen >> 8) };
            byte[] h = Md5(key, ng, aes ? new byte[] { 0x73, 0x41, 0x6C, 0x54 } : new byte[0]);
            return Head(h, Math.Min(keyLength + 5, 16));
        }

        private byte[] Crypt(int method, bool encrypt, int num, int gen, byte[] data)
        {
            if (method == NONE || data == null) return data;
            byte[] k = ObjectKey(num, gen, method == AES);
            if (method == RC4) return Rc4(k, data);
            if (encrypt)
            {
                int pad = 16 - data.Length % 16;
                byte[] plain = new byte[data.Length + pad];
                Array.Copy(data, plain, data.Length);
                for (int i = data.Length; i < plain.Length; i++) plain[i] = (byte)pad;
                byte[] iv = RandomBytes(16);
                byte[] c = AesCbc(true, k, iv, plain, 0, plain.Length);
                byte[] r = new byte[16 + c.Length];
                Array.Copy(iv, r, 16);
                Array.Copy(c, 0, r, 16, c.Length);
                return r;
            }
            int n = (data.Length - 16) / 16 * 16;
            if (n <= 0) return new byte[0];
            byte[] o = AesCbc(false, k, Head(data, 16), data, 16, n);
            int p = o[n - 1];
            return p >= 1 && p <= 16 ? Head(o, n - p) : o;
        }

        public byte[] DecryptString(int num, int gen, byte[] data) { return Crypt(strMethod, false, num, gen, data); }
        public byte[] DecryptStream(int num, int gen, byte[] data) { return Crypt(stmMethod, false, num, gen, data); }

        /// <summary>Encrypts a string or a stream of the object num/gen, as PdfOutput.Encrypt asks.</summary>
        public byte[] EncryptBytes(int num, int gen, byte[] data) { return Crypt(stmMethod, true, num, gen, data); }

        // ---------------------------------------------------------------- primitives

        private static byte[] Pad(byte[] password)
        {
            byte[] r = new byte[32];
            int n = password == null ? 0 : Math.Min(32, password.Length);
            if (n > 0) Array.Copy(password, r, n);
            Array.Copy(Padding, 0, r, n, 32 - n);
            return r;
        }

        private static byte[] Head(byte[] b, int n)
        {
            byte[] r = new byte[Math.Min(n, b.Length)];
            Array.Copy(b, r, r.Length);
            return r;
        }

        private static byte[] Md5(params byte[][] parts)
        {
            using (MD5 md5 = MD5.Create())
            {
                foreach (byte[] p in parts) md5.TransformBlock(p, 0, p.Length, null, 0);
                md5.TransformFinalBlock(new byte[0], 0, 0);
                return md5.Hash;
            }
        }

        private static byte[] Rc4(byte[] k, byte[] data)
        {
            RC4Engine e = new RC4Engine();
            e.Init(true, new KeyParameter(k));
            byte[] o = new byte[data.Length];
            e.ProcessBytes(data, 0, data.Length, o, 0);
            return o;
        }

        private static byte[] AesCbc(bool encrypt, byte[] k, byte[] iv, byte[] data, int off, int n)
        {
            CbcBlockCipher c = new CbcBlockCipher(new AesEngine());
            c.Init(encrypt, new ParametersWithIV(new KeyParameter(k), iv));
            byte[] o = new byte[n];
            for (int i = 0; i < n; i += 16) c.ProcessBlock(data, off + i, o, i);
            return o;
        }

        private static byte[] RandomBytes(int n)
        {
            byte[] b = new byte[n];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }
    }
}

/*
 * Provides big-number reduction modulo a curve group's prime, a fast reduction for the P-256 field
 * prime, SHA-256 and SHA-512 round helpers, the AES encryption key schedule and a CTR_DRBG random
 * generator. The generator chains its steps. mbedtls_ctr_drbg_random_with_add may reseed through
 * mbedtls_ctr_drbg_reseed, which pulls entropy, condenses it with block_cipher_df and feeds it to
 * ctr_drbg_update_internal. That update rekeys ctx.aes_ctx through mbedtls_aes_setkey_enc and
 * reloads ctx.counter. State kept across calls lives in the context objects and in the instance
 * flags aes_init_done and aes_padlock_ace.
 */
using System;

namespace KeyManager {
	public partial class ECCRountines {
/// <summary>
/// Brings a negative N back up by adding grp.P repeatedly, stopping once N is zero or no longer
/// negative; for example N = -3 with P = 7 becomes 4 after one pass.
/// </summary>
public void MOD_SUB(ref mbedtls_mpi N, ref mbedtls_ecp_group grp)
{
while (N.s < 0 && mbedtls_mpi_cmp_int(ref N, 0) != 0)
{
mbedtls_mpi_add_mpi(ref N, N, grp.P);
}
}
/// <summary>
/// Subtracts P's magnitude while N is at least P, leaving N below P; with P = 7, N = 16 takes two
/// passes and ends at 2.
/// </summary>
public void MOD_ADD(ref mbedtls_mpi N, ref mbedtls_ecp_group grp)
{
while (mbedtls_mpi_cmp_mpi(ref N, ref grp.P) >= 0)
{
mbedtls_mpi_sub_abs(ref N, N, grp.P);
}
}
/// <summary>
/// Writes n as four big-endian bytes at b[i] to b[i+3], so n = 0x01020304 gives 01 02 03 04; b must
/// have room for all four.
/// </summary>
public void PUT_UINT32_BE(uint n, ref byte[] b, int i)
{
b[ i ] = (byte)( n >> 24 );
b[ i + 1 ] = (byte)( n >> 16 );
b[ i + 2 ] = (byte)( n >> 8 );
b[ i + 3 ] = (byte)( n );
}

public uint SHR(uint x, byte n)
{
return (x & 0xFFFFFFFF) >> n;
}
/// <summary>
/// Rotates x right by n bits, the bits shifted out at the bottom re-entering at the top;
/// ROTR(0x00000001, 1) gives 0x80000000.
/// </summary>
public uint ROTR(uint x, byte n)
{
return SHR(x, n) | (x << (32 - n));
}
/// <summary>
/// S0 and S1 are the small sigma functions of the SHA-256 message schedule used by R; S2 and S3 are
/// the big sigma functions applied to a and e in P.
/// </summary>
public uint S0(uint x)
{
return ROTR(x, 7) ^ ROTR(x, 18) ^ SHR(x, 3);
}
public uint S1(uint x)
{
return ROTR(x, 17) ^ ROTR(x, 19) ^ SHR(x, 10);
}
public uint S2(uint x)
{
return ROTR(x, 2) ^ ROTR(x, 13) ^ ROTR(x, 22);
}
public uint S3(uint x)
{
return ROTR(x, 6) ^ ROTR(x, 11) ^ ROTR(x, 25);
}
/// <summary>
/// F0 is the bitwise majority of x, y and z; F1 takes y's bit where x has a 1 and z's bit where x
/// has a 0.
/// </summary>
public uint F0(uint x, uint y, uint z)
{
return ((x & y) | (z & (x | y)));
}
public uint F1(uint x, uint y, uint z)
{
return (z ^ (x & (y ^ z)));
}
/// <summary>
/// Performs one SHA-256 round: only d and h are written, d gaining temp1 and h becoming temp1 +
/// temp2, so callers rotate which variable plays each role instead of shifting all eight. Sums wrap
/// modulo 2^32 in the default unchecked context.
/// </summary>
public void P(uint a, uint b, uint c, ref uint d, uint e, uint f, uint g, ref uint h, uint
        x, uint K)
{
uint temp1 = h + S3(e) + F1(e, f, g) + K + x;
uint temp2 = S2(a) + F0(a, b, c);
d += temp1;
h = temp1 + temp2;
}

/// <summary>
/// The _64 helpers repeat the 32-bit ones on 64-bit words with the SHA-512 rotation and shift
/// amounts; P_64 is the matching SHA-512 round.
/// </summary>
public ulong SHR_64(ulong x, byte n)
{
return x >> n;
}
public ulong ROTR_64(ulong x, byte n)
{
return SHR_64(x, n) | (x << (64 - n));
}
public ulong S0_64(ulong x)
{
return ROTR_64(x, 1) ^ ROTR_64(x, 8) ^ SHR_64(x, 7);
}
public ulong S1_64(ulong x)
{
return ROTR_64(x, 19) ^ ROTR_64(x, 61) ^ SHR_64(x, 6);
}
public ulong S2_64(ulong x)
{
return ROTR_64(x, 28) ^ ROTR_64(x, 34) ^ ROTR_64(x, 39);
}
public ulong S3_64(ulong x)
{
return ROTR_64(x, 14) ^ ROTR_64(x, 18) ^ ROTR_64(x, 41);
}
public ulong F0_64(ulong x, ulong y, ulong z)
{
return ((x & y) | (z & (x | y)));
}
public ulong F1_64(ulong x, ulong y, ulong z)
{
return (z ^ (x & (y ^ z)));
}
public void P_64(ulong a, ulong b, ulong c, ref ulong d, ulong e, ulong f, ulong g, ref ulong
        h, ulong x, ulong K)
{
ulong temp1 = h + S3_64(e) + F1_64(e, f, g) + K + x;
ulong temp2 = S2_64(a) + F0_64(a, b, c);
d += temp1;
h = temp1 + temp2;
}

/// <summary>
/// Expands the message schedule in place from W[t-2], W[t-7], W[t-15] and W[t-16], so t must be at
/// least 16 and the earlier entries already filled.
/// </summary>
public uint R(ref uint[] W, int t)
{
W[t] = S1(W[t - 2]) + W[t - 7] + S0(W[t - 15]) + W[t - 16];
return W[t];
}

/// <summary>
/// Adds f to len only when f is positive; zero or negative f leaves len unchanged and is not
/// reported.
/// </summary>
public void MBEDTLS_ASN1_CHK_ADD(ref int len, int f)
{
if (f > 0)
{
len += f;
}
}

/// <summary>
/// Adds src into dst modulo 2^32 and counts an overflow, seen as the sum wrapping below src:
/// 0xFFFFFFFF + 2 leaves 1, below 2, so carry rises by one.
/// </summary>
public void add32(ref uint dst, uint src, ref int carry)
{
dst += src;
if (dst < src)
{
carry++;
}
}

/// <summary>
/// The borrow test must come before the subtraction, since dst no longer holds its old value
/// afterwards; 1 - 3 leaves 0xFFFFFFFE and carry drops by one.
/// </summary>
public void sub32(ref uint dst, uint src, ref int carry)
{
if (dst < src)
{
carry--;
}
dst -= src;
}

/// <summary>
/// Sets C's top limb to -c, making C equal |c| times 2 to the 32(n-1), then replaces N with C minus
/// N and a negative sign; with ecp_mod_p256's nine-limb C this gives N - |c|·2^256. C's other limbs
/// must be zero.
/// </summary>
public void fix_negative(ref mbedtls_mpi N, int c, ref mbedtls_mpi C, int bits)
{
C.p[((int)C.n) - 1] = (uint)((-1) * c);
mbedtls_mpi_sub_abs(ref N, C, N);
N.s = -1;
}

/// <summary>
/// Reduces a value of up to sixteen 32-bit limbs modulo the P-256 field prime: each result word 0
/// to 7 is its input word plus and minus chosen upper words 8 to 15, with a signed carry passed to
/// the next word. The result is congruent to the input but can still exceed the prime or be
/// negative.
/// </summary>
public void ecp_mod_p256(ref mbedtls_mpi N)
{
Int32 carry = 0;
Int32 c;
uint cc;
int i = 0;
int bits = 256;
// A zeroed nine-limb scratch value, one limb above 256 bits, used only by fix_negative.
mbedtls_mpi C = new mbedtls_mpi();
uint[] tmp = new uint[9];
C.s = 1;
C.n = 9;
C.p = tmp;
System.Array.Clear(C.p, 0, (int)C.n);
// The reads up to N.p[15] below need at least 16 limbs.
mbedtls_mpi_grow(ref N, 16);
cc = N.p[i];
add32(ref cc, N.p[8], ref carry);
add32(ref cc, N.p[9], ref carry);
sub32(ref cc, N.p[11], ref carry);
sub32(ref cc, N.p[12], ref carry);
sub32(ref cc, N.p[13], ref carry);
sub32(ref cc, N.p[14], ref carry);
// Each result word overwrites its own slot at once; the sums read only words 8 to 15, which stay
// untouched until all eight result words are written.
N.p[i++] = cc;
cc = N.p[i];
// The previous word's signed carry is folded into this word by adding or subtracting its
// magnitude, after carry is reset so this word's own overflow is counted apart; a carry of -2
// subtracts 2.
c = carry;
carry = 0;
if (c < 0)
{
sub32(ref cc, (uint)(-1 * c), ref carry);
}
else
{
add32(ref cc, (uint)c, ref carry);
}
add32(ref cc, N.p[9], ref carry);
add32(ref cc, N.p[10], ref carry);
sub32(ref cc, N.p[12], ref carry);
sub32(ref cc, N.p[13], ref carry);
sub32(ref cc, N.p[14], ref carry);
sub32(ref cc, N.p[15], ref carry);
N.p[i++] = cc;
cc = N.p[i];
c = carry;
carry = 0;
if (c < 0)
{
sub32(ref cc, (uint)(-1 * c), ref carry);
}
else
{
add32(ref cc, (uint)c, ref carry);
}
add32(ref cc, N.p[10], ref carry);
add32(ref cc, N.p[11], ref carry);
sub32(ref cc, N.p[13], ref carry);
sub32(ref cc, N.p[14], ref carry);
sub32(ref cc, N.p[15], ref carry);
N.p[i++] = cc;
cc = N.p[i];
c = carry;
carry = 0;
if (c < 0)
{
sub32(ref cc, (uint)(-1 * c), ref carry);
}
else
{
add32(ref cc, (uint)c, ref carry);
}
add32(ref cc, N.p[11], ref carry);
add32(ref cc, N.p[11], ref carry);
add32(ref cc, N.p[12], ref carry);
add32(ref cc, N.p[12], ref carry);
add32(ref cc, N.p[13], ref carry);
sub32(ref cc, N.p[15], ref carry);
sub32(ref cc, N.p[8], ref carry);
sub32(ref cc, N.p[9], ref carry);
N.p[i++] = cc;
cc = N.p[i];
c = carry;
carry = 0;
if (c < 0)
{
sub32(ref cc, (uint)(-1 * c), ref carry);
}
else
{
add32(ref cc, (uint)c, ref carry);
}
add32(ref cc, N.p[12], ref carry);
add32(ref cc, N.p[12], ref carry);
add32(ref cc, N.p[13], ref carry);
add32(ref cc, N.p[13], ref carry);
add32(ref cc, N.p[14], ref carry);
sub32(ref cc, N.p[9], ref carry);
sub32(ref cc, N.p[10], ref carry);
N.p[i++] = cc;
cc = N.p[i];
c = carry;
carry = 0;
if (c < 0)
{
sub32(ref cc, (uint)(-1 * c), ref carry);
}
else
{
add32(ref cc, (uint)c, ref carry);
}
add32(ref cc, N.p[13], ref carry);
add32(ref cc, N.p[13], ref carry);
add32(ref cc, N.p[14], ref carry);
add32(ref cc, N.p[14], ref carry);
add32(ref cc, N.p[15], ref carry);
sub32(ref cc, N.p[10], ref carry);
sub32(ref cc, N.p[11], ref carry);
N.p[i++] = cc;
cc = N.p[i];
c = carry;
carry = 0;
if (c < 0)
{
sub32(ref cc, (uint)(-1 * c), ref carry);
}
else
{
add32(ref cc, (uint)c, ref carry);
}
add32(ref cc, N.p[14], ref carry);
add32(ref cc, N.p[14], ref carry);
add32(ref cc, N.p[15], ref carry);
add32(ref cc, N.p[15], ref carry);
add32(ref cc, N.p[14], ref carry);
add32(ref cc, N.p[13], ref carry);
sub32(ref cc, N.p[8], ref carry);
sub32(ref cc, N.p[9], ref carry);
N.p[i++] = cc;
cc = N.p[i];
c = carry;
carry = 0;
if (c < 0)
{
sub32(ref cc, (uint)(-1 * c), ref carry);
}
else
{
add32(ref cc, (uint)c, ref carry);
}
add32(ref cc, N.p[15], ref carry);
add32(ref cc, N.p[15], ref carry);
add32(ref cc, N.p[15], ref carry);
add32(ref cc, N.p[8], ref carry);
sub32(ref cc, N.p[10], ref carry);
sub32(ref cc, N.p[11], ref carry);
sub32(ref cc, N.p[12], ref carry);
sub32(ref cc, N.p[13], ref carry);
N.p[i++] = cc;
// Only a positive final carry is stored, in limb 8; limbs 9 upward are then cleared.
cc = (uint)(carry > 0 ? carry : 0);
N.p[i] = cc;
cc = 0;
while ((++i) < N.n)
{
N.p[i] = cc;
}
// A negative final carry means the true result is below zero, which fix_negative turns into a
// negative N.
if (carry < 0)
{
fix_negative(ref N, carry, ref C, bits);
}
}

/// <summary>
/// MBEDTLS_HAVE_X86 is a local that starts at -1 and is then set to 0, so this returns 0 for every
/// feature.
/// </summary>
public int mbedtls_padlock_has_support(int feature)
{
int MBEDTLS_HAVE_X86 = -1;
int MBEDTLS_PADLOCK_RNG = 0;
if (MBEDTLS_HAVE_X86 == -1)
{
MBEDTLS_HAVE_X86 = MBEDTLS_PADLOCK_RNG;
}
return MBEDTLS_HAVE_X86 & feature;
}

/// <summary>
/// Builds the round keys in ctx.buf, also reachable as ctx.rk, with 10, 12 or 14 rounds for 128-,
/// 192- or 256-bit keys; any other size returns the error before ctx changes. key must hold
/// keybits/8 bytes.
/// </summary>
public int mbedtls_aes_setkey_enc(ref mbedtls_aes_context ctx, byte[] key, uint keybits)
{
int RK;
uint i;
uint[] RK_;
int n;
switch (keybits)
{
case 128:
ctx.nr = 10;
break;
case 192:
ctx.nr = 12;
break;
case 256:
ctx.nr = 14;
break;
default:
return MBEDTLS_ERR_AES_INVALID_KEY_LENGTH;
}
// aes_gen_tables runs on the first key setup only.
if (aes_init_done == 0)
{

aes_gen_tables();


aes_init_done = 1;

}
// aes_padlock_ace is queried once while still -1; any nonzero value takes the throw, so the
// schedule below runs only when it is 0.
if (aes_padlock_ace == -1)
{
aes_padlock_ace = mbedtls_padlock_has_support(MBEDTLS_PADLOCK_ACE);
}
if (aes_padlock_ace != 0)
{
throw new Exception();
}
ctx.rk = RK_ = ctx.buf;
// Loads keybits/32 words little-endian: key bytes 0 to 3 become bits 0-7, 8-15, 16-23 and 24-31 of
// word 0.
for (i = 0; i < (keybits >> 5); i++)
{
RK_[i] = (uint)((key[(int)(i << 2)]) | key[(int)((i << 2) + 1)] << 8 | key[(int)((i << 2) + 2)] << 16 | key[(int)((i << 2) + 3)] << 24);
}

RK = 0;
n = ctx.nr;
// Each pass derives a key-sized group of words from the previous group: 4 + 10×4 = 44 words for
// 128 bits, 6 + 8×6 = 54 for 192 and 8 + 7×8 = 64 for 256, all of which ctx.buf must hold.
switch (n)
{
case 10:
for (i = 0; i < 10; i++, RK += 4)
{
// Each byte of the previous group's last word is looked up in FSb and shifted down
// one byte position. The result is XORed with entry i of RCON.
RK_[RK + 4] = RK_[RK] ^ RCON[i] ^
                    FSb[(((RK_[ RK + 3 ] >> 8) & 0xFF))] ^
                    ((uint)(FSb[(((RK_[ RK + 3 ] >> 16) & 0xFF))]) << 8) ^
                    ((uint)(FSb[(((RK_[ RK + 3 ] >> 24) & 0xFF))]) << 16) ^
                    ((uint)(FSb[(((RK_[ RK + 3 ]) & 0xFF))]) << 24);
// The remaining words of a group are each the XOR of the word one group back and the word just
// made.
RK_[RK + 5] = RK_[RK + 1] ^ RK_[RK + 4];
RK_[RK + 6] = RK_[RK + 2] ^ RK_[RK + 5];
RK_[RK + 7] = RK_[RK + 3] ^ RK_[RK + 6];
}
break;
case 12:
for (i = 0; i < 8; i++, RK += 6)
{
RK_[RK + 6] = RK_[RK] ^ RCON[i] ^
                    FSb[(((RK_[ RK + 5 ] >> 8) & 0xFF))] ^
                    ((uint)(FSb[(((RK_[ RK + 5 ] >> 16) & 0xFF))]) << 8) ^
                    ((uint)(FSb[(((RK_[ RK + 5 ] >> 24) & 0xFF))]) << 16) ^
                    ((uint)(FSb[(((RK_[ RK + 5 ]) & 0xFF))]) << 24);
RK_[RK + 7] = RK_[RK + 1] ^ RK_[RK + 6];
RK_[RK + 8] = RK_[RK + 2] ^ RK_[RK + 7];
RK_[RK + 9] = RK_[RK + 3] ^ RK_[RK + 8];
RK_[RK + 10] = RK_[RK + 4] ^ RK_[RK + 9];
RK_[RK + 11] = RK_[RK + 5] ^ RK_[RK + 10];
}
break;
case 14:
for (i = 0; i < 7; i++, RK += 8)
{
RK_[RK + 8] = RK_[RK] ^ RCON[i] ^
                    FSb[(((RK_[ RK + 7 ] >> 8) & 0xFF))] ^
                    ((uint)(FSb[(((RK_[ RK + 7 ] >> 16) & 0xFF))]) << 8) ^
                    ((uint)(FSb[(((RK_[ RK + 7 ] >> 24) & 0xFF))]) << 16) ^
                    ((uint)(FSb[(((RK_[ RK + 7 ]) & 0xFF))]) << 24);
RK_[RK + 9] = RK_[RK + 1] ^ RK_[RK + 8];
RK_[RK + 10] = RK_[RK + 2] ^ RK_[RK + 9];
RK_[RK + 11] = RK_[RK + 3] ^ RK_[RK + 10];
// For 256-bit keys the middle word of each group gets a second substitution of the previous word,
// without rotation or RCON.
RK_[RK + 12] = RK_[RK + 4] ^ FSb[(((RK_[ RK + 11 ]) & 0xFF))] ^
                    ((uint)(FSb[(((RK_[ RK + 11 ] >> 8) & 0xFF))]) << 8) ^
                    ((uint)(FSb[(((RK_[ RK + 11 ] >> 16) & 0xFF))]) << 16) ^
                    ((uint)(FSb[(((RK_[ RK + 11 ] >> 24) & 0xFF))]) << 24);
RK_[RK + 13] = RK_[RK + 5] ^ RK_[RK + 12];
RK_[RK + 14] = RK_[RK + 6] ^ RK_[RK + 13];
RK_[RK + 15] = RK_[RK + 7] ^ RK_[RK + 14];
}
break;
}
return 0;
}

/// <summary>
/// Encrypts successive counter values to fill a seed-length buffer, XORs in data, then uses the
/// leading KEYBITS as the new AES key and the next block as the new counter; data must hold at
/// least MBEDTLS_CTR_DRBG_SEEDLEN bytes.
/// </summary>
public int ctr_drbg_update_internal(ref mbedtls_ctr_drbg_context ctx, byte[] data)
{
byte[] tmp = new byte[MBEDTLS_CTR_DRBG_SEEDLEN];
int p = 0;
int i, j;
int ret = 0;
for (j = 0; j < MBEDTLS_CTR_DRBG_SEEDLEN; j += MBEDTLS_CTR_DRBG_BLOCKSIZE)
{
// Increments the counter as a big-endian number, stopping at the first byte that did not wrap to
// zero: ... 00 FF becomes ... 01 00.
for (i = MBEDTLS_CTR_DRBG_BLOCKSIZE; i > 0; i--)
{
if (++ctx.counter[i - 1] != 0)
{
break;
}
}
byte[] lbuf = new byte[MBEDTLS_CTR_DRBG_BLOCKSIZE];
mbedtls_aes_crypt_ecb(ref ctx.aes_ctx, MBEDTLS_AES_ENCRYPT, ctx.counter, 0,
               lbuf, 0);
System.Array.Copy(lbuf, 0, tmp, p, lbuf.Length);

p += MBEDTLS_CTR_DRBG_BLOCKSIZE;
}
for (i = 0; i < MBEDTLS_CTR_DRBG_SEEDLEN; i++)
{
tmp[i] ^= data[i];
}
// If rekeying fails the method returns before the counter is replaced.
if ((ret = mbedtls_aes_setkey_enc(ref ctx.aes_ctx, tmp, (uint)MBEDTLS_CTR_DRBG_KEYBITS)) !=
        0)
{
return ret;
}

System.Array.Copy(tmp, (int)MBEDTLS_CTR_DRBG_KEYSIZE, ctx.counter, 0, (int)MBEDTLS_CTR_DRBG_BLOCKSIZE);
return ret;
}

/// <summary>
/// Derives MBEDTLS_CTR_DRBG_SEEDLEN bytes from data: a CBC-MAC under the fixed key 0, 1, 2, ...
/// over a padded buffer yields a temporary key and block, and encrypting that block repeatedly
/// yields the output. output may be the same array as data, as in mbedtls_ctr_drbg_reseed, because
/// data is copied into buf first.
/// </summary>
public int block_cipher_df(byte[] output, byte[] data, int data_len)
{
int i, j;
byte[] buf = new byte[MBEDTLS_CTR_DRBG_MAX_SEED_INPUT + MBEDTLS_CTR_DRBG_BLOCKSIZE + 16];
int use_len;
byte[] temp = new byte[MBEDTLS_CTR_DRBG_SEEDLEN];
byte[] iv;
int
 buf_len,
  num_iterations;
int ret = 0;
byte[] key = new byte[MBEDTLS_CTR_DRBG_KEYSIZE];
iv = new byte[MBEDTLS_CTR_DRBG_BLOCKSIZE];
if (data_len > MBEDTLS_CTR_DRBG_MAX_SEED_INPUT)
{
return MBEDTLS_ERR_CTR_DRBG_INPUT_TOO_BIG;
}
System.Array.Clear(buf, 0, (int)MBEDTLS_CTR_DRBG_MAX_SEED_INPUT + MBEDTLS_CTR_DRBG_BLOCKSIZE + 16);
mbedtls_aes_context aes_ctx = new mbedtls_aes_context();
// buf holds a zeroed first block whose bytes 0-3 act as a big-endian block index, data_len in four
// big-endian bytes, the seed length as the last of four bytes, the data, then 0x80; later zeros
// pad the final block.
i = MBEDTLS_CTR_DRBG_BLOCKSIZE;
buf[i++] = (byte)(data_len >> 24);
buf[i++] = (byte)(data_len >> 16);
buf[i++] = (byte)(data_len >> 8);
buf[i++] = (byte)(data_len);
i += 3;
buf[i++] = (byte)MBEDTLS_CTR_DRBG_SEEDLEN;
System.Array.Copy(data, 0, buf, i, data_len);
buf[i + data_len] = 128;
buf_len = MBEDTLS_CTR_DRBG_BLOCKSIZE + 8 + data_len + 1;
for (j = 0; j < MBEDTLS_CTR_DRBG_KEYSIZE; j++)
{
key[j] = (byte)j;
}
if ((ret = mbedtls_aes_setkey_enc(ref aes_ctx, key, (uint)MBEDTLS_CTR_DRBG_KEYBITS)) !=
            0)
{
return ret;
}

for (j = 0; j < MBEDTLS_CTR_DRBG_SEEDLEN; j += MBEDTLS_CTR_DRBG_BLOCKSIZE)
{

i = 0;
System.Array.Clear(iv, 0, (int)MBEDTLS_CTR_DRBG_BLOCKSIZE);
// Chains ceil(buf_len / block size) blocks; with 16-byte blocks and 48 data bytes, buf_len is 73
// and five blocks are processed.
for (num_iterations = buf_len; num_iterations > 0;
                    num_iterations -= (num_iterations >= MBEDTLS_CTR_DRBG_BLOCKSIZE
            ? MBEDTLS_CTR_DRBG_BLOCKSIZE : num_iterations))
{
for (int k = 0; k < MBEDTLS_CTR_DRBG_BLOCKSIZE; k++)
{
iv[k] ^= buf[i + k];
}

i += MBEDTLS_CTR_DRBG_BLOCKSIZE;
mbedtls_aes_crypt_ecb(ref aes_ctx, MBEDTLS_AES_ENCRYPT, iv, 0,
                   iv, 0);
}
System.Array.Copy(iv, 0, temp, j, (int)MBEDTLS_CTR_DRBG_BLOCKSIZE);
// Raises the block index so each block of temp is a MAC over a different prefix.
buf[3]++;
}
if ((ret = mbedtls_aes_setkey_enc(ref aes_ctx, temp, (uint)MBEDTLS_CTR_DRBG_KEYBITS)) !=
                0)
{
return ret;
}

// temp's first KEYSIZE bytes are now the key and the block after them the starting value,
// encrypted in place once per output block.
use_len = MBEDTLS_CTR_DRBG_KEYSIZE;
i = 0;
for (j = 0; j < MBEDTLS_CTR_DRBG_SEEDLEN; j += MBEDTLS_CTR_DRBG_BLOCKSIZE)
{
mbedtls_aes_crypt_ecb(ref aes_ctx, MBEDTLS_AES_ENCRYPT, temp, use_len,
                   temp, use_len);

System.Array.Copy(temp, use_len, output, i, (int)MBEDTLS_CTR_DRBG_BLOCKSIZE);
i += MBEDTLS_CTR_DRBG_BLOCKSIZE;
}
return ret;
}

/// <summary>
/// Gathers ctx.entropy_len bytes of entropy plus up to len bytes of additional input, condenses
/// them with block_cipher_df, mixes them into the state and restarts reseed_counter at 1. The check
/// subtracts instead of adding so the length sum cannot overflow.
/// </summary>
public int mbedtls_ctr_drbg_reseed(ref mbedtls_ctr_drbg_context ctx, byte[] additional, int len)
{
int seedlen = 0;
byte[] seed = new byte[MBEDTLS_CTR_DRBG_MAX_SEED_INPUT];
int ret = 0;
if (ctx.entropy_len > MBEDTLS_CTR_DRBG_MAX_SEED_INPUT ||
        len > MBEDTLS_CTR_DRBG_MAX_SEED_INPUT - ctx.entropy_len)
{
return MBEDTLS_ERR_CTR_DRBG_INPUT_TOO_BIG;
}
if (ctx.f_entropy(ctx.p_entropy, ref seed, ctx.entropy_len) != 0)
{
return MBEDTLS_ERR_CTR_DRBG_ENTROPY_SOURCE_FAILED;
}
seedlen += ctx.entropy_len;
if (additional != null && len > 0)
{
System.Array.Copy(additional, 0, seed, seedlen, len);
seedlen += len;
}
if ((ret = block_cipher_df(seed, seed, seedlen)) != 0)
{
return ret;
}
if ((ret = ctr_drbg_update_internal(ref ctx, seed)) != 0)
{
return ret;
}
ctx.reseed_counter = 1;
return ret;
}

public int mbedtls_ctr_drbg_random_with_add(object p_rng, ref byte[] output, int output_len, byte[] additional, int add_len)
{
mbedtls_ctr_drbg_context ctx;
int ret = 0;
ctx = (mbedtls_ctr_drbg_context)p_rng;
int i, use_len;
int bytes_written = 0;
byte[] add_input = new byte[MBEDTLS_CTR_DRBG_SEEDLEN];
byte[] temp = new byte[MBEDTLS_CTR_DRBG_BLOCKSIZE];
if (output_len > MBEDTLS_CTR_DRBG_MAX_REQUEST)
{
return MBEDTLS_ERR_CTR_DRBG_REQUEST_TOO_BIG;
}
if (add_len > MBEDTLS_CTR_DRBG_MAX_INPUT)
{
return MBEDTLS_ERR_CTR_DRBG_INPUT_TOO_BIG;
}
// A reseed is forced when reseed_counter exceeds reseed_interval or prediction_resistance is set;
// the additional input then goes into the reseed, so add_len becomes 0 and it is not mixed in
// twice.
if (ctx.reseed_counter > ctx.reseed_interval ||
                ctx.prediction_resistance > 0)
{
if ((ret = mbedtls_ctr_drbg_reseed(ref ctx, additional, add_len)) != 0)
{
return ret;
}
add_len = 0;
}
if (add_len > 0)
{
if ((ret = block_cipher_df(add_input, additional, add_len)) != 0)
{
return ret;
}
if ((ret = ctr_drbg_update_internal(ref ctx, add_input)) != 0)
{
return ret;
}
}
// Each block is the encryption of the incremented counter and the last one is truncated; 20 bytes
// with 16-byte blocks take 16 then 4.
while (output_len > 0)
{

for (i = MBEDTLS_CTR_DRBG_BLOCKSIZE; i > 0; i--)
{
if (++ctx.counter[i - 1] != 0)
{
break;
}
}
mbedtls_aes_crypt_ecb(ref ctx.aes_ctx, MBEDTLS_AES_ENCRYPT, ctx.counter, 0,
                    temp, 0);
use_len = output_len > MBEDTLS_CTR_DRBG_BLOCKSIZE ? MBEDTLS_CTR_DRBG_BLOCKSIZE : output_len;

System.Array.Copy(temp, 0, output, bytes_written, use_len);
bytes_written += use_len;
output_len -= use_len;
}
// A second update with the same add_input, all zeros when none was mixed, replaces the key and
// counter that produced this output.
if ((ret = ctr_drbg_update_internal(ref ctx, add_input)) != 0)
{
return ret;
}
ctx.reseed_counter++;
return ret;
}

/// <summary>
/// Generates output with no additional input.
/// </summary>
public int mbedtls_ctr_drbg_random(object p_rng, ref byte[] output, int output_len)
{
return mbedtls_ctr_drbg_random_with_add(p_rng, ref output, output_len, null, 0);
}

/// <summary>
/// Leaves r as a positive value with no limbs.
/// </summary>
public void mbedtls_mpi_free(ref mbedtls_mpi r)
{
r.s = 1;
r.n = 0;
r.p = null;
}

/// <summary>
/// Clears the byte count and loads the SHA-256 initial hash values when is224 is 0, or the SHA-224
/// ones otherwise.
/// </summary>
public void mbedtls_sha256_starts_ret(ref mbedtls_sha256_context ctx, int is224)
{
ctx.total[0] = 0;
ctx.total[1] = 0;
if (is224 == 0)
{
ctx.state[0] = 0x6A09E667;
ctx.state[1] = 0xBB67AE85;
ctx.state[2] = 0x3C6EF372;
ctx.state[3] = 0xA54FF53A;
ctx.state[4] = 0x510E527F;
ctx.state[5] = 0x9B05688C;
ctx.state[6] = 0x1F83D9AB;
ctx.state[7] = 0x5BE0CD19;
}
else
{
ctx.state[0] = 0xC1059ED8;
ctx.state[1] = 0x367CD507;
ctx.state[2] = 0x3070DD17;
ctx.state[3] = 0xF70E5939;
ctx.state[4] = 0xFFC00B31;
ctx.state[5] = 0x68581511;
ctx.state[6] = 0x64F98FA7;
ctx.state[7] = 0xBEFA4FA4;
}
ctx.is224 = is224;
}
public void sha256_starts_wrap(ref mbedtls_sha256_context ctx)
{
mbedtls_sha256_starts_ret(ref ctx, 0);
}
	}
}

/*
 * Raises a little-endian base to a little-endian exponent modulo a little-endian modulus, all of
 * one byte length up to 21, using left-to-right square-and-multiply spread over repeated calls.
 * Init clears the scratch buffers, copies the modulus, loads the base into the accumulator and
 * places a byte index and bit mask just below the exponent's highest set bit, because starting
 * from the base already accounts for that bit. Each Update squares the accumulator and, when the
 * current exponent bit is 1, multiplies it by the base, reducing both results by the modulus, then
 * steps to the next lower bit. Update copies the accumulator out and returns true only after bit 0
 * of byte 0 is consumed. Init must come first, and every call must pass the same base and
 * exponent. The private helpers supply the byte-wise multiply, square, long division and shifts
 * behind those steps.
 */
using System;

namespace KeyManager
{
    /// <summary>
    /// Computes RSA modular exponentiation (din ^ eb mod nb) on little-endian
    /// byte arrays of up to 21 bytes; Update processes one exponent bit per call
    /// </summary>
    internal class RSA161
    {
        /// <summary>
        /// Result of compare: alarger means the first array holds the larger number, blarger the
        /// second.
        /// </summary>
        private enum Comparison
        {
            equal,
            alarger,
            blarger
        }

        private byte INexpBitMask;  //mask of the current exponent bit
        /// <summary>
        /// INhi_exp counts exponent bytes that still hold unprocessed bits, so the current byte is
        /// eb[INhi_exp - 1] and zero means every bit is consumed; INdoubleLen is twice the working
        /// length, the size of a full product.
        /// </summary>
        private ushort INhi_exp, INdoubleLen; 
        /// <summary>
        /// Scratch for the double-length product and for the quotient and remainder of its
        /// reduction; the 2*21 size bounds RSAlength to at most 21.
        /// </summary>
        private readonly byte[] InProduct=new byte[2*21];
        private readonly byte[] InQuotient=new byte[2*21];
        private readonly byte[] InRemainder=new byte[2*21];
        private readonly byte[] InModulus=new byte[21];
        /// <summary>
        /// Holds the running power; it starts as the base and is overwritten in place by each
        /// square and multiply.
        /// </summary>
        private readonly byte[] InAccumulator=new byte[21];
    

        public RSA161()
        {

        }
        /// <summary>
        /// Moves the mask and byte index one exponent bit down: mask 0x02 becomes 0x01 with the
        /// index unchanged, while mask 0x01 wraps to 0x80 and the index drops to the next lower
        /// byte.
        /// </summary>
        private void bitrotate(ref byte s,ref ushort lot)
        {
	          bool bit0 = (s == 1);	/* if LSB is set then carry is set */
	          if(bit0)
	          {
                 s = 0x80;
                 lot--;
              }
	          else
	              s>>=1;		/* shift one bit */
       }
        /// <summary>
        /// The product is stored little-endian in a[0..1]; 0xFF*0xFF gives a[0]=0x01, a[1]=0xFE, so
        /// the high byte never exceeds 0xFE.
        /// </summary>
        private void multiply(byte[] a,byte b,byte c)          /* a=b*c */
        {
	        uint ct;

            ct = (uint)(b*c);
            a[0] = (byte)ct;
            a[1] = (byte)(ct>>8);
        }
        /// <summary>
        /// The dividend is ct[1]*256+ct[0]; a returned carry above zero means the quotient did not
        /// fit in one byte, which mod uses to spot an oversized quotient digit.
        /// </summary>
        private byte divcarry(ref byte resd,ref byte resm, byte[] ct,byte div)
        {						/* compute resd=ct/div, resm=ct%div,
                     returns carry where carry is bits up to 16 bits */
            uint ct1;
            byte carry;
	
            ct1 = ct[1];
	        ct1<<=8;
            ct1 += ct[0];
            resm = (byte)(ct1 % div);
            ct1 /= div;
            resd = (byte)ct1;
            carry = (byte)(ct1>>8);
	
            return carry;
        }
        private void copy(byte[] a, byte[] b, ushort n)
        {	
	        while(n > 0)
	        {
		        n--;
		        a[n] = b[n];	 		/* copy each byte */
	        }
        }

        private void setnull(byte[] a,ushort n) 
        {
	        while(n > 0)
		        a[--n] = 0;
        }
        /// <summary>
        /// Both arrays are read as n-byte little-endian numbers and compared from the most
        /// significant byte down, returning at the first difference.
        /// </summary>
        private Comparison compare(byte[] a,byte[] b,ushort n)
        {  /* compares a and b*/
            if (n==0)
                return Comparison.equal;
	        while(n>0)
	        {
		        n--;
		        if(a[n] > b[n])
			        return Comparison.alarger;
		        else if(a[n] < b[n])
			        return Comparison.blarger;
	        }
	
            return Comparison.equal;
        }
        /// <summary>
        /// a[0] is written even when n is zero or one.
        /// </summary>
        private void setvalue(byte[] a,byte s,ushort n)
        {
	        ushort i = 1;
	
	        while(i < n) 
            {
                a[i] = 0; //sets all higher bytes to 0
                i++;
            }
	        a[0] = s; //sets s in lowest byte
        }
        /// <summary>
        /// Returns one past the highest nonzero index, or 0 for an all-zero number; {5,0,3,0} gives
        /// 3.
        /// </summary>
        private ushort msbyte(byte[] a,ushort n)
        {
	        while(n>0) 
	        {
		        n--;
		        if (a[n] != 0)
			        return (ushort)(n + 1);
            }

	        return 0;
        }
        /// <summary>
        /// Each cross product b[i]*b[j] with j&gt;i is computed once and doubled by a one-bit
        /// shift, while each diagonal b[i]*b[i] is added once; row i starts at position 2*i.
        /// </summary>
        private void square(byte[] a,byte[] b, ushort len)	 
        {			/* a=b*b */
	        byte[] carry = new byte[2];
            byte[] hinto = new byte[2];
            byte topcarry = 0;
            ushort i, j, pos, last;

	        for(i = 0; i < 2*len; i++) a[i] = 0;

	        last = (ushort)(2 * len - 1);
	        for(i = 0; i < len; i++)
	        {
		        pos = (ushort)(2 * i);
		        multiply(hinto,b[i],b[i]);
		        // A wrapped byte sum is smaller than its addend, so this comparison catches the
		        // carry into the high byte.
		        hinto[0] += a[pos]; 
                if (hinto[0] < a[pos])
                    hinto[1]++; //carry increase

		        // carry1 collects overflow above the 16-bit pair, so carry[0..1] forms the running
		        // carry passed from position to position.
		        byte carry1=0;
                // topcarry is the carry[1] byte left by the previous row; it belongs one position
                // above a[last], so it is added to the high half exactly when this row reaches
                // last.
                if (pos == last && topcarry > 0)
		        {
                    hinto[1] += topcarry;
                    if (hinto[1] < topcarry)
                        carry1++;
                    topcarry = 0;
		        }
		        a[pos] = hinto[0];
		        carry[0] = hinto[1];
		        carry[1] = carry1;
		
	            for(j=(ushort)(i+1); j < len ; j++)
	            { 
			        multiply(hinto,b[j],b[i]);
			        // Doubling a 16-bit product can need 17 bits: carry2 moves bit 7 of the low
			        // byte into the high byte and carry1 keeps bit 7 of the high byte.
			        byte carry2=(byte)((hinto[0]& 0x80)==0 ? 0 : 1);
			        carry1=(byte)((hinto[1]& 0x80)==0 ? 0 : 1);

			        hinto[0]<<=1;
			        hinto[1]<<=1;
			        hinto[1] |= carry2;
			
			        hinto[0] += carry[0];
			        if (hinto[0] < carry[0])
			        {
				        hinto[1]++;
				        if(hinto[1] == 0)
					        carry1++;
			        }
			
                    hinto[1] += carry[1];
                    if (hinto[1] < carry[1])
			        {
				        carry1++;	
			        }

			        hinto[0] += a[i+j];
			        if (hinto[0] < a[i+j])
                    {
				        hinto[1]++;
				        if(hinto[1] == 0)
					        carry1++;
			        }
			
			        if (i+j == last && topcarry > 0)
			        {
				        hinto[1] += topcarry;
                        if (hinto[1] < topcarry)
			            {
				            carry1++;	
			            }
			            topcarry = 0;
			        }
			
			        a[i+j]=hinto[0];
			        carry[0]=hinto[1];
                    carry[1] = carry1;
	            }
	
	            // The row's final carry goes to a[i+len] and its overflow byte waits in topcarry;
	            // i+len is the highest position the next row writes, so last moves there. For
	            // b={0xFF}, len 1, a becomes {0x01, 0xFE}.
	            a[i + len] = carry[0];
	            topcarry = carry[1];
		        last = (ushort)(i + len);
	        }
        }
        /// <summary>
        /// d is shifted left until its top bit is set and b by the same amount, so every running
        /// remainder stays below d and each quotient digit fits in a byte; the shared shift leaves
        /// the quotient unchanged and the remainder is shifted back. For b={10}, d=3: shift 6,
        /// d=0xC0, a[0]=0x80, rem=2; 0x0280/0xC0 is 3 remainder 64, and 64&gt;&gt;6 gives 1. An n
        /// or d of zero returns 0 with a untouched.
        /// </summary>
        private byte shortdiv(byte[] a, byte[] b, byte d, ushort n)
        {	// computes a=b/d, returns b%d
            ushort i, shift;
            byte rem, mask;
            byte[] temp = new byte[2];

            if (n == 0)
                return 0;
            if (d == 0)
                return 0;

            mask = 0x80;
            for (shift = 0; shift < 8; shift++)
            {
                if ((d & mask) > 0)
                    break;
                mask >>= 1;
            }
            d <<= shift;
            // rem starts as the bits pushed out of the top byte, the most significant partial
            // remainder.
            rem = shiftleft(a, b, shift, n);

            i = n;
            while (i > 0)
            {
                i--;
                temp[1] = rem;
                temp[0] = a[i];
                divcarry(ref a[i], ref rem, temp, d);
            }

            rem >>= shift;
            return rem;
        }
        /// <summary>
        /// Works from low byte to high, subtracting the pending borrow and then the low byte of
        /// q*d[i]; each wrap adds one to the borrow, and the product's high byte joins it for the
        /// next byte.
        /// </summary>
        private byte mulsub(byte hi, byte[] b, ushort pos, byte[] d, byte q, ushort len)
        {	// computes b[pos..pos+len] -= q*d, returns hi minus the final borrow
	        byte[] temp=new byte[2];
            byte carry;

            if (q == 0)
                return hi;

            carry = 0;
	        for(ushort i=0; i < len; i++) 
	        {
		        multiply(temp,q,d[i]);
		        b[pos+i] -= carry;
                // After subtracting 0 or 1, a value above 255-carry can only have wrapped below
                // zero.
                if (b[pos+i] > 255 - carry) //overflow
			        carry = 1;
		        else
			        carry = 0;
		
		        b[pos+i] -= temp[0];
                if (b[pos+i] > 255 - temp[0]) //overflow
			        carry++;
		        carry += temp[1]; 
	        }
        	
	        // hi is the digit above the window, so a nonzero result means q*d exceeded the window
	        // and q was one too large.
	        hi -= carry;
            return hi;
        }
        /// <summary>
        /// Tests whether a quotient guess times the second divisor byte exceeds the remainder guess
        /// extended by the next dividend byte, comparing high bytes first.
        /// </summary>
        private byte greater_than(byte a, byte b, byte c, byte d)  
        {				/* returns 1 if a*c > b*256+d */
            byte[] temp=new byte[2];

            multiply(temp,a,c);
	        if (temp[1] < b)	/* if high byte less than very high byte*/
                return 0;
	        if (temp[1] > b)
	        {
		        return 1;		/* if high byte greater than very high byte*/
	        }
	
	        /* if equal, compare lower bytes*/
	        if(temp[0] > d)
                return 1;
	        else
	        {			/* also(temp[0] == d) */			
                return 0;
	        }
        }
        /// <summary>
        /// One-byte-digit long division: the divisor is normalized so its top byte has bit 7 set,
        /// each quotient digit is estimated from the top two window digits over the top divisor
        /// byte, refined against the second divisor byte, and corrected by adding d back if still
        /// too large. Returns 255 only for a zero divisor, else 0; d is shifted in place and
        /// restored before returning.
        /// </summary>
        private byte mod(byte[] a, byte[] b, byte[] c, ushort n, byte[] d, ushort t) 
        {	// computes a=c/d and b=c%d where c has length n and d has length t
            ushort PHI,PHI1;
            short i;
            byte q, ct, r;
            ushort shift;
            byte mask;
            bool overflow;
            byte[] temp=new byte[2];

            setnull(a, n);
            setnull(b, n);
            PHI1= msbyte(d,t);
            PHI=  msbyte(c,n);
            // PHI becomes how many more significant bytes c has than d, clamped at zero; 6 against
            // 4 gives 2, producing quotient digits 2, 1 and 0.
            PHI -= System.Math.Min(PHI,PHI1);
	
            if (PHI1==0)
            {
                return 255;
            }
            else if (PHI1 == 1)
            {
                b[0] = shortdiv(a, c, d[0], n);
                return 0;
            }
            else if (PHI == 0)		// if c has no more significant bytes than d
            {
                // With equal significant length, a larger c falls through to the general loop,
                // which then runs once.
                switch (compare(c, d, PHI1))
                {
                    case Comparison.blarger:
                        copy(b, c, n);
                        return 0;
                    case Comparison.equal:
                        setvalue(a, 1, n);	//set a = 1
                        return 0;
                }
            }

            mask = 0x80;
            for (shift = 0; shift < 8; shift++)
            {
                if ((d[PHI1 - 1] & mask) > 0) break;    // find first bit set in d
                mask >>= 1;
            }
            // Bits leaving d's top byte are zero by choice of shift; bits leaving c become the
            // extra top digit of the first window.
            ct = shiftleft(d, d, shift, PHI1);
            ct = shiftleft(b, c, shift, (ushort)(PHI1 + PHI));
            temp[0] = ct;
            q = 0;
            r = 0;

		    // temp[1] holds the window's top digit, which is not stored in b: first the bits
		    // shifted out of c, later the digit left at b[i+PHI1-1] by the previous step.
		    for(i=(short)PHI;i >= 0;i--)
		    {
			    overflow = false;
                temp[1]=temp[0];			/* temp[1]/temp[0] is digit */
                temp[0] = b[i+PHI1-1];
		    
                ct = divcarry(ref q, ref r, temp, d[PHI1-1]);
			    // The capped q of 255 leaves r as the next digit plus the top divisor byte; if r
			    // overflows a byte, r*256 already exceeds any q*d byte product, so refinement is
			    // skipped.
			    if(ct > 0)
			    { 
				    q = 255;		/* (q >= b) => change q */
				    r = b[i+PHI1-1];		
				    r += d[PHI1-1];
                    
                    if (r < d[PHI1 - 1]) //overflow
                        overflow = true;
			    }

                // PHI1 is at least 2 here, so d[PHI1-2] exists; each decrement raises r by the top
                // divisor byte, and the second test runs only if r did not wrap.
                if ((q>0) && !overflow && (greater_than(q, r, d[PHI1 - 2], b[i + PHI1 - 2]) > 0)) 	/* compute actual q */
                {
                        q--;
                        r += d[PHI1 - 1];
                        if (r >= d[PHI1 - 1])
                                if (greater_than(q, r, d[PHI1 - 2], b[i + PHI1 - 2]) > 0) {
                                        q--;
                                }
                }

		        // A nonzero ct means q was still one too large; adding d back restores the window,
		        // and the carry out of add cancels the borrow, so it is dropped.
		        ct = mulsub(temp[1], b, (ushort)i, d, q, PHI1);
		        a[i] = q;

		        if (ct > 0)
		        {
			        a[i]--;
			        add(b, (ushort)i, b, (ushort)i, d, PHI1);
		        }
		
		        // After subtraction the window's top digit is zero, so this byte becomes the next
		        // window's top digit.
		        temp[0] = b[i+PHI1-1];

		    }
		    // Bytes above the remainder still hold top digits already consumed into temp, so they
		    // are cleared.
		    for (i=(short)PHI1; i < PHI1+PHI; i++)
			    b[i]=0;

		    shiftright(b, b, shift, PHI1);
		    shiftright(d, d, shift, PHI1);
	
            return 0;
        }
        /// <summary>
        /// Shifts the len-byte number hi left into lo and returns the bits pushed out of the top
        /// byte; low-to-high order lets lo and hi be one array. Shifts of 8 or more move whole
        /// bytes first, then recurse for the rest.
        /// </summary>
        private byte shiftleft(byte[] lo, byte[] hi, ushort bits, ushort len)
        {
	        byte ct;
	        ushort n, i, bytes;
	        byte carry;

	        if(bits >= 8)
	        { 
		        bytes = (ushort)(bits/8);
		        n = len;
		        while (n > 0)
		        {
			        n--;
			        if (n >= bytes)
				        lo[n] = hi[n-bytes];
			        else
				        lo[n] = 0;
		        }

		        i = (ushort)(bits % 8);
                carry = (byte)(hi[len-bytes] << i);
		        if(i > 0)
			            carry |= shiftleft(lo, lo, i, len);
	        }
	        else
	        {
		        i = bits;
                // BitPos1 selects a byte's top i bits and BitPos2 brings them down as the carry
                // into the next byte; for i of zero the mask is zero and nothing carries.
                byte BitPos1 = (byte) ~(0xff >> i);
                ushort BitPos2 = (ushort)(8 - i);

                carry = 0;
		        n = 0;
		        while (n < len )
		        {
                    ct = (byte)((hi[n] & BitPos1) >> BitPos2);

                    lo[n] = (byte)((hi[n] << i) | carry);
			        carry = ct;
			        n++;
		        }

	        }
	        return carry;
        }
        /// <summary>
        /// Mirror of shiftleft: high-to-low order allows in-place use, and the return holds bits
        /// dropped from the bottom byte, placed at the top of a byte.
        /// </summary>
        private byte shiftright(byte[] lo, byte[] hi, ushort bits, ushort len)
        {
	        ushort n, i, bytes;
	        byte carry, ct;

	        if(bits >= 8)
	        { 
		        bytes = (ushort)(bits/8);
		        for(n = 0; n < len; n++)
                {
                    if (n + bytes < len)
				        lo[n] = hi[n+bytes];
			        else
				        lo[n] = 0;
		        }

		        i = (ushort)(bits % 8);
                carry = (byte)(hi[bytes-1] >> i);
		        if(i > 0)
			        carry |= shiftright(lo, lo, i, len);
	        }
	        else
	        {
		        i = bits;
                byte BitPos1 = (byte)~(0x0ff << i);
                byte BitPos2 = (byte)(8 - i);

                carry = 0;
		        n = len;
		        while (n > 0)
                {
                    n--;
                    ct = (byte)((hi[n] & BitPos1) << BitPos2);
			        lo[n] = (byte)((hi[n] >> i) | carry);
			        carry = ct;
		        }
	        }
	
	        return carry;
        }
        /// <summary>
        /// Adds c to b from offset e into a from offset s, returning the final carry; each b byte
        /// is read before the same position of a is written, so mod can pass one array for both.
        /// </summary>
        private byte add(byte[] a, ushort s, byte[] b, ushort e, byte[] c, ushort len)
        {
	        byte carry = 0;
            ushort i=0;

	        while(i < len)
	        {
		        a[s+i] = (byte)(b[e+i] + carry);
		        if(a[s+i] < carry) 
			        carry = 1;
		        else
			        carry = 0;
		        a[s+i] += c[i];
		        if(a[s+i] < c[i]) 
			        carry++;
		        i++;
	        }
	        return carry;
        }
        /// <summary>
        /// quot and rem are scratch of at least n bytes; only the first t remainder bytes reach
        /// result.
        /// </summary>
        private void modreduce(byte[] result, byte[] c, ushort n, byte[] d, ushort t, byte[] quot, byte[] rem)
        {	// result = c % d
            mod(quot, rem, c, n, d, t);
            copy(result, rem, t);
        }
        /// <summary>
        /// The full square lands in prod first, so result may be the same array as b.
        /// </summary>
        private void modsquare(byte[] result, byte[] b, byte[] d, ushort len, byte[] prod, byte[] quot, byte[] rem)
        {	// result = b*b % d
            square(prod, b, len);
            modreduce(result, prod, (ushort)(len * 2), d, len, quot, rem);
        }
        /// <summary>
        /// Row j adds b*c[j] into a from position j and writes its final carry to a[j+len]; a zero
        /// digit skips the row.
        /// </summary>
        private void product(byte[] a, byte[] b, byte[] c, ushort len)
        {	// a=b*c
            byte carry;
            byte[] temp = new byte[2];
            ushort i, j;

            for (i = 0; i < 2 * len; i++)
                a[i] = 0;

            for (j = 0; j < len; j++)
            {
                if (c[j] == 0)
                {
                    a[j + len] = 0;
                }
                else
                {
                    carry = 0;
                    for (i = 0; i < len; i++)
                    {
                        multiply(temp, b[i], c[j]);
                        temp[0] += carry;
                        if (temp[0] < carry)
                            temp[1] += 1;
                        temp[0] += a[i + j];
                        if (temp[0] < a[i + j])
                            temp[1] += 1;
                        a[i + j] = temp[0];
                        carry = temp[1];
                    }
                    a[j + len] = carry;
                }
            }
        }
        /// <summary>
        /// The product lands in prod before reduction, so result may be b, as Update passes the
        /// accumulator for both.
        /// </summary>
        private void modmultiply(byte[] result, byte[] b, byte[] c, byte[] d, ushort len, byte[] prod, byte[] quot, byte[] rem)
        {	// result = b*c % d
            product(prod, b, c, len);
            modreduce(result, prod, (ushort)(len * 2), d, len, quot, rem);
        }

        /// <summary>
        /// din is the base, eb the exponent and nb the modulus, each RSAlength little-endian bytes;
        /// dat_out is cleared here and written only when Update finishes.
        /// </summary>
        public void Init(byte[] dat_out, byte[] din, byte[] eb, byte[] nb, ushort RSAlength)
        {
            INdoubleLen = (ushort)(RSAlength * 2);
            setnull(InProduct, INdoubleLen);
            setnull(InQuotient, INdoubleLen);
            setnull(InRemainder, INdoubleLen);

            setnull(InModulus, RSAlength);
            setnull(InAccumulator, RSAlength);

            setnull(dat_out, RSAlength);

            copy(InModulus, nb, RSAlength);    // Nb copy to modulus

            INhi_exp = msbyte(eb, RSAlength);
            INexpBitMask = 0x80;                                                 //for pow, //byte

            int INbitinExp;
            for (INbitinExp = 7; INbitinExp >= 0; INbitinExp--)
            {
                if ((eb[INhi_exp - 1] & INexpBitMask) > 0)                         // 1 exp bit Def.
                    break;
                INexpBitMask = (byte)(INexpBitMask >> 1);
            }
            // The top bit is consumed now because the accumulator starts as the base; for exponent
            // 5 (0b101) the mask stops at 0x04 and moves to 0x02.
            bitrotate(ref INexpBitMask, ref INhi_exp);

            copy(InAccumulator, din, RSAlength);                          // base copy to accumulator

        }


        /// <summary>
        /// Continuing exponent 5: the first call squares to din^2, finds bit 0x02 clear and returns
        /// false; the second squares to din^4, finds bit 0x01 set and multiplies to din^5, the
        /// index reaches zero, the result is copied out and true is returned.
        /// </summary>
        public bool Update(byte[] dat_out, byte[] din, byte[] eb, ushort RSAlength)   //returns true when finished
        {
            try
            {
                //!- Prepare AI i.e AI <-- AI*AI
                modsquare(InAccumulator, InAccumulator, InModulus, RSAlength, InProduct, InQuotient, InRemainder);

                if ((eb[INhi_exp - 1] & INexpBitMask) > 0)                    //exp. if '1' multiply
                {
                    modmultiply(InAccumulator, InAccumulator, din, InModulus, RSAlength, InProduct, InQuotient, InRemainder);
                }

                bitrotate(ref INexpBitMask, ref INhi_exp);

                if (INhi_exp != 0)
                //more exponent bits to process
                { return false; }
                // Copy Data to DOUT...Cypher
                copy(dat_out, InAccumulator, RSAlength);
            }
            catch
            {
                // The output is zeroed before rethrowing, so it is left holding no partial result
                // from this call.
                Array.Clear(dat_out, 0, dat_out.Length);
                throw;
            }

            return true;
        }
     }
}

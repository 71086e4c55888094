using System;

namespace KeyManager
{
    internal class RSARountines
    {
        // Exponentiation state:
        // Mask of the current exponent bit
        private byte exponentBitMask;

        // Number of exponent digits left, the current digit is at index - 1
        private ushort exponentDigitIndex;
        private ushort doubleDigits; // Number of double digits of ndigits, 2 * ndigits

        // Work buffers used in the exponentiation:
        // The product, quotient and remainder buffers hold 2 * ndigits digits,
        // the modulus and the accumulator hold ndigits digits.
        private readonly byte[] productBuffer = new byte[128];

        private readonly byte[] quotientBuffer = new byte[128];
        private readonly byte[] remainderBuffer = new byte[128];
        private readonly byte[] modulusBuffer = new byte[64];
        private readonly byte[] accumulator = new byte[64];

        private enum ResultCompare
        {
            EQUAL = 0,
            OP1_GREATERTHAN_OP2 = 1,
            OP1_LESSTHAN_OP2 = 2
        }

        public RSARountines()
        {
        }

        // Moves to the next lower exponent bit. After the lowest bit of a
        // digit the mask wraps to the highest bit and the digit index
        // steps down by one.
        // Parameters:
        //		bitMask		- Mask of the current bit
        //		digitIndex	- Number of digits left
        private void NextExponentBit(ref byte bitMask, ref ushort digitIndex)
        {
            // After the lowest bit (mask 1), the mask wraps to 0x80 and the next lower digit is
            // used.
            if (bitMask == 1)
            {
                bitMask = 128;
                digitIndex--;
            }
            else
            {
                bitMask = (byte)(bitMask >> 1);
            }
        }

        // Multiplies two digits into a two digit result.
        private void MultiplyDigit(byte[] result, byte digit_op1, byte digit_op2)
        {
            // The largest product, 255 * 255 = 65025, still fits in a ushort.
            ushort temp = (ushort)(digit_op1 * digit_op2);
            result[0] = (byte)temp;
            result[1] = (byte)(temp >> 8);
        }

        // Divides a two digit value by one digit.
        // Parameters:
        //		quotient	- LS digit of the quotient
        //		remainder	- Remainder of the division
        //		dividend	- Two digit dividend, LS digit first
        //		divisor		- The divisor digit
        // Returns the MS digit of the quotient.
        private byte DivideDigit(ref byte quotient, ref byte remainder,
                                 byte[] dividend, byte divisor)
        {
            ushort ret = dividend[1];
            ret <<= 8;
            ret += dividend[0];

            // The quotient of a two digit value can need two digits. For 0x0500 / 2 = 0x0280,
            // quotient receives 0x80 and 0x02 is returned.
            remainder = (byte)(ret % divisor);
            ret /= divisor;

            quotient = (byte)ret;
            return (byte)(ret >> 8);
        }

        // Copies the contents of one array into another.
        // Parameters:
        //		dest		- Destination array
        //		source 		- Source array
        //		length		- The length of the arrays to copy
        private void CopyArray(byte[] dest,
                               byte[] source,
                               ushort length)
        {
            // Digits are copied from the highest index down to index 0.
            while (length-- > 0)
            {
                dest[length] = source[length];
            }
        }

        // Clears an array.
        // Parameters:
        //		dest		- Array to be cleared
        //		length		- The length of the array to clear
        private void ClearArray(byte[] dest,
                                ushort length)
        {
            while (length-- > 0)
            {
                dest[length] = 0;
            }
        }

        // Compares two arrays, the values 0, 1 or 2 of ResultCompare
        // are returned depending on the relationship of the arrays.
        // Parameters:
        //		op1		- First operand
        //		op2		- Second operand
        //		length	- length of operands
        private ResultCompare CompareArrays(byte[] op1,
                                            byte[] op2,
                                            ushort length)
        {
            // Digits are compared from the most significant end down, so the first difference
            // decides.
            if (length == 0) // Two zero length operands
                return ResultCompare.EQUAL;
            while (length-- > 0)
            {
                if (op1[length] > op2[length])
                    return ResultCompare.OP1_GREATERTHAN_OP2;
                //op1 is greater than - return 1
                if (op1[length] < op2[length])
                    return ResultCompare.OP1_LESSTHAN_OP2;
                //op2 is greater than - return 2
            }
            return ResultCompare.EQUAL; //Operands are identical
        }

        // Initializes an array with a one byte value.
        // Parameters:
        //		dest	- Array to be initialized
        //		value	- The one byte value to initialize
        //		length	- The length of the array to initialize
        private void SetValue(byte[] dest, byte value, ushort length)
        {
            ushort idx;
            for (idx = 1; idx < length; idx++)
            {
                dest[idx] = 0;
            }
            // dest[0] is written even when length is 0, so the array needs at least one element.
            dest[0] = value;
        }

        // Calculates the count of significant bytes in an array
        // Parameters:
        //		num		- The array
        //		length	- The length of the array
        private ushort CountDigits(byte[] num, ushort length)
        {
            // Trailing zero digits do not count. {5, 3, 0, 0} gives 2, and all zeros give 0.
            while (length-- != 0)
            {
                if (num[length] != 0)
                    return (ushort)(length + 1);
            }
            return 0;
        }

        // Squares an array. Pulls the array elements and performs
        // digit multiplies.
        // Parameters:
        //		result	- Destination of result
        //		operand	- Operand to square
        //		length	- The length of the operand
        // The result is 2 * length digits long.
        private void Square(byte[] result,
                            byte[] operand,
                            ushort length)
        {
            byte[] lsDgtRes = new byte[2];
            byte[] msDgtRes = new byte[2];
            ushort idx, jdx;
            ushort Digit_count = (ushort)(length << 1);
            byte carry = 0;

            for (idx = 0; idx < Digit_count; idx++)
            {
                result[idx] = 0;
            }
            Digit_count--;

            for (idx = 0; idx < length; idx++)
            {
                jdx = (ushort)(idx << 1);
                MultiplyDigit(lsDgtRes, operand[idx], operand[idx]);
                lsDgtRes[0] += result[jdx];
                if (lsDgtRes[0] < result[jdx])	// Handle wraparound.
                {
                    lsDgtRes[1]++;
                }

                msDgtRes[1] = 0;
                // The carry left over from the previous row is added only where that row's top
                // digit sits.
                if (jdx == Digit_count && carry > 0)
                {
                    lsDgtRes[1] += carry;
                    if (lsDgtRes[1] < carry)	// Handle wraparound.
                    {
                        msDgtRes[1]++;
                    }
                    carry = 0;
                }
                result[jdx] = lsDgtRes[0];
                msDgtRes[0] = lsDgtRes[1];
                jdx = (ushort)(idx + 1);

                for (; jdx < length; jdx++)
                {
                    MultiplyDigit(lsDgtRes, operand[jdx], operand[idx]);
                    byte overflow1 = (byte)((lsDgtRes[0] & 0x80) == 0 ? 0 : 1);
                    byte overflow2 = (byte)((lsDgtRes[1] & 0x80) == 0 ? 0 : 1);
                    // Each cross product a[i]*a[j] with i < j appears twice in the square. It is
                    // doubled by shifting, and overflow2 keeps the bit shifted out of the top. For
                    // digits a, b the result is a^2 + 2ab*256 + b^2*65536.
                    lsDgtRes[0] <<= 1;
                    lsDgtRes[1] <<= 1;
                    lsDgtRes[1] |= overflow1;

                    // The running carry may be up to two digits wide here, so each addition checks
                    // wraparound and bumps the higher digit.
                    lsDgtRes[0] += msDgtRes[0];
                    if (lsDgtRes[0] < msDgtRes[0])
                    {
                        lsDgtRes[1]++;
                        if (lsDgtRes[1] == 0)
                            overflow2++;
                    }
                    lsDgtRes[1] += msDgtRes[1];
                    if (lsDgtRes[1] < msDgtRes[1])
                        overflow2++;
                    lsDgtRes[0] += result[idx + jdx];
                    if (lsDgtRes[0] < result[idx + jdx])
                    {
                        lsDgtRes[1]++;
                        if (lsDgtRes[1] == 0)
                            overflow2++;
                    }
                    if (idx + jdx == Digit_count && carry > 0)
                    {
                        lsDgtRes[1] += carry;
                        if (lsDgtRes[1] < carry)	// Handle wraparound.
                        {
                            overflow2++;
                        }
                        carry = 0;
                    }
                    result[idx + jdx] = lsDgtRes[0];
                    msDgtRes[0] = lsDgtRes[1];
                    msDgtRes[1] = overflow2;
                }
                result[idx + length] = msDgtRes[0];
                carry = msDgtRes[1];
                // This records where the carry from this row must be added in the next row.
                Digit_count = (ushort)(idx + length);
            }
        }

        // Shifts a bignum left by bits.
        // Parameters:
        //		dest		- Destination for shifted result
        //		source		- Source of result
        //		bits		- Number of bits to left shift
        //		length		- The length of the arrays
        // Returns the bits shifted off the MS end.
        private byte ShiftLeft(byte[] dest, byte[] source, ushort bits, ushort length)
        {
            ushort idx, bitShift;
            byte bits_shifted_off;
            if (bits >= 8)
            {
                ushort eight_bit_shift = (ushort)(bits / 8);
                // The loop runs from the top down, so dest may be the same array as source.
                for (idx = length; idx-- > 0; )
                {
                    if (idx >= eight_bit_shift)
                        dest[idx] = source[idx - eight_bit_shift];
                    else
                        dest[idx] = 0;
                }
                bitShift = (ushort)(bits % 8);
                bits_shifted_off = (byte)(source[length - eight_bit_shift] << bitShift);
                if (bitShift > 0)
                    bits_shifted_off |= ShiftLeft(dest, dest, bitShift, length);
            }
            else
            {
                bitShift = bits;
                // The mask keeps the top bitShift bits, e.g. 0xE0 for a shift of 3. These bits
                // move into the next higher digit.
                byte mask = (byte)(~0xff >> bitShift);
                ushort carryShift = (ushort)(8 - bitShift);
                bits_shifted_off = 0;
                for (idx = 0; idx < length; idx++)
                {
                    byte shiftedOff;
                    shiftedOff = (byte)((source[idx] & mask) >> carryShift);
                    dest[idx] = (byte)(source[idx] << bitShift | bits_shifted_off);
                    bits_shifted_off = shiftedOff;
                }
            }
            return bits_shifted_off;
        }

        // Shifts a bignum right by bits.
        // Parameters:
        //		dest		- Destination for shifted result
        //		source		- Source of result
        //		bits		- Number of bits to right shift
        //		length	 	- The length of the arrays
        // Returns the bits shifted off the LS end.
        private byte ShiftRight(byte[] dest, byte[] source, ushort bits, ushort length)
        {
            ushort idx, bitShift;
            byte bits_shifted_off;
            if (bits >= 8)
            {
                ushort eight_bit_shift = (ushort)(bits / 8);
                for (idx = 0; idx < length; idx++)
                {
                    if ((idx + eight_bit_shift) < length)
                        dest[idx] = source[idx + eight_bit_shift];
                    else
                        dest[idx] = 0;
                }
                bitShift = (ushort)(bits % 8);
                bits_shifted_off = (byte)(source[eight_bit_shift - 1] >> bitShift);
                if (bitShift > 0)
                    bits_shifted_off |= ShiftRight(dest, dest, bitShift, length);
            }
            else
            {
                bitShift = bits;
                // The mask keeps the low bitShift bits, e.g. 0x07 for a shift of 3. These bits
                // move into the top of the next lower digit.
                byte mask = (byte)~(0xff << bitShift);
                ushort carryShift = (ushort)(8 - bitShift);
                bits_shifted_off = 0;
                // The loop runs from the top digit down, so bits dropped from a digit feed the
                // digit below it.
                for (idx = length; idx-- > 0; )
                {
                    byte shiftedOff;
                    shiftedOff = (byte)((source[idx] & mask) << carryShift);
                    dest[idx] = (byte)(source[idx] >> bitShift | bits_shifted_off);
                    bits_shifted_off = shiftedOff;
                }
            }
            return bits_shifted_off;
        }

        // Performs a multi-precision addition of two arrays.
        // Parameters:
        //		result			- Result array
        //		resultOffset	- Start of the result in its array
        //		op1				- First operand array
        //		op1Offset		- Start of the first operand in its array
        //		op2				- Second operand array
        //		length			- The length of the bignums
        // Returns the final carry.
        private byte AddArrays(byte[] result,
                               ushort resultOffset,
                               byte[] op1,
                               ushort op1Offset,
                               byte[] op2,
                               ushort length)
        {
            byte carry = 0;
            ushort idx;

            /* Perform multi-precision addition. */
            for (idx = 0; idx < length; idx++)
            {
                // The carry into each digit is at most 1, and the final carry is returned, not
                // stored.
                result[resultOffset + idx] = (byte)(op1[op1Offset + idx] + carry);
                if (result[resultOffset + idx] < carry)
                    carry = 1;
                else
                    carry = 0;

                result[resultOffset + idx] += op2[idx];
                if (result[resultOffset + idx] < op2[idx])
                {
                    carry++;
                }
            }
            return carry;
        }

        // Divides an array by a single digit.
        // Parameters:
        //		quotient	- Quotient array, must be length in length
        //		dividend	- First operand (numerator)
        //		divisor		- The divisor digit
        //		length		- The length of the quotient and first operand
        // Returns the remainder of the division.

        private byte DivideByDigit(byte[] quotient,
                                   byte[] dividend,
                                   byte divisor,
                                   ushort length)

        {
            ushort idx, shift;
            byte high;
            byte[] temp = new byte[2];

            // A zero length or a zero divisor returns a remainder of 0 and leaves the quotient
            // untouched.
            if (length == 0)	// Null param check
                return 0;

            if (divisor == 0)			// Null param check
                return 0;

            // Normalize operands by shifting where MS bit is 1 in divisor
            for (high = 0x80, shift = 0; shift < 8; shift++)		// Find MS one in divisor
            {
                if ((divisor & high) > 0)
                    break;
                high >>= 1;
            }
            // The divisor gets its top bit set, e.g. 3 becomes 0xC0 with shift 6. The running
            // remainder then stays below the divisor, so each DivideDigit quotient fits in one
            // digit.
            divisor <<= shift;

            // Shift the dividend left by the same amount
            high = ShiftLeft(quotient, dividend, shift, length);
            for (idx = length; idx-- > 0; )
            {
                temp[1] = high;
                temp[0] = quotient[idx];
                DivideDigit(ref quotient[idx], ref high, temp, divisor);
            }
            // The dividend was scaled by 2^shift, so the remainder is scaled back down.
            high >>= shift; // high is the remainder
            return high;
        }

        //
        // Subtracts digit * divisor from the number starting at offset.
        // topDigit is the digit above the subtracted range
        // number is the dividend
        // divisor is the divisor
        // digit is the quotient digit
        // length is the count of bytes of the divisor
        // Returns topDigit minus the final borrow.
        //

        private byte MultiplySubtract(byte topDigit, byte[] number,
                                      ushort offset, byte[] divisor,
                                      byte digit, ushort length)
        {
            byte carry;
            ushort idx;
            byte[] tempLongResult = new byte[2];

            if (digit == 0)	// Nothing to subtract
            {
                return topDigit;
            }
            carry = 0;
            for (idx = 0; idx < length; idx++)
            {
                MultiplyDigit(tempLongResult, digit, divisor[idx]);
                number[offset + idx] -= carry;
                // Subtraction wrapped below zero exactly when the new value exceeds 255 -
                // subtrahend. Each wrap adds 1 to the borrow carried to the next digit.
                if (number[offset + idx] > 255 - carry)
                    carry = 1;
                else
                    carry = 0;

                number[offset + idx] -= tempLongResult[0];
                if (number[offset + idx] > 255 - tempLongResult[0])
                {
                    carry++;
                }
                // The high digit of digit * divisor[idx] is owed to the next position, along with
                // the borrows.
                carry += tempLongResult[1];
            }
            // The leftover borrow comes off the digit above the range. A nonzero return means the
            // subtraction went below zero or left a top digit.
            topDigit -= carry;
            return topDigit;
        }

        //
        // Checks whether the estimated quotient digit is too large.
        //
        private byte EstimateTooLarge(byte quotientDigit, byte remainderDigit, byte divisorDigit, byte numberDigit)
        {
            byte[] temp = new byte[2];
            MultiplyDigit(temp, quotientDigit, divisorDigit);
            // This returns 1 when quotientDigit * divisorDigit exceeds the two digit value
            // remainderDigit:numberDigit, meaning the estimate is too large.
            if (temp[1] < remainderDigit)
                return 0;
            if (temp[1] > remainderDigit)
                return 1;
            if (temp[0] > numberDigit)
                return 1;
            return 0;
        }

        //
        // Divides two arrays resulting in a full quotient and remainder.
        //
        private byte Divide(byte[] quotient,
                            byte[] remainder,
                            byte[] dividend,
                            ushort dividendLength,
                            byte[] divisor,
                            ushort divisorLength)
        {
            ushort ndigitsXAct, ndigitsYAct, ndigitsDif;
            short idxCalc;
            byte remainderDigit, quotientDigit;
            byte[] temp = { 0, 0 };
            bool tooLarge;
            ResultCompare comparison;

            // Clear the outputs
            ClearArray(quotient, dividendLength);
            ClearArray(remainder, dividendLength);

            ndigitsYAct = CountDigits(divisor, divisorLength);
            ndigitsXAct = CountDigits(dividend, dividendLength);
            ndigitsDif = (ushort)(ndigitsXAct - Math.Min(ndigitsXAct, ndigitsYAct));
            // The outputs are already cleared, so a zero divisor gives 0xFF with a zero quotient
            // and remainder.
            if (ndigitsYAct == 0)					// Division by zero, result = infinity
            {
                return 0xFF;
            }
            else if (ndigitsYAct == 1)
            {
                // A single digit divisor takes the short path, and the remainder is one digit.
                remainder[0] = DivideByDigit(quotient, dividend, divisor[0], dividendLength);
                return 0;
            }
            else if (ndigitsDif < 0)				// Divisor larger than dividend, result = 0
            {
                CopyArray(remainder, dividend, dividendLength);
                return 0;
            }
            else if (ndigitsDif == 0)				// Same number of ndigits, may still be bigger
            {
                comparison = CompareArrays(dividend, divisor, ndigitsYAct);
                if (comparison == ResultCompare.OP1_LESSTHAN_OP2)				// dividend is smaller, return 0
                {
                    CopyArray(remainder, dividend, dividendLength);
                    return 0;
                }
                else if (comparison == ResultCompare.EQUAL)	// dividend and divisor are equal, result = 1
                {
                    // An equal dividend and divisor give a quotient of 1 and a remainder of zero,
                    // as cleared above.
                    SetValue(quotient, 1, dividendLength);
                    return 0;
                }
            }
            // Normalize operands by shifting where MS bit is 1 in divisor
            byte tracking, high;
            // tracking is the left shift that sets the top bit of the top divisor digit. For a top
            // digit 0x03 it is 6.
            for (high = 0x80, tracking = 0; tracking < 8; tracking++)		// Find MS one in divisor
            {
                if ((divisor[ndigitsYAct - 1] & high) > 0)
                    break;
                high >>= 1;
            }
            // The divisor is shifted in place here and shifted back at the end of the method, so
            // the caller's modulus is altered only during the call.
            ShiftLeft(divisor, divisor, tracking, ndigitsYAct);	// Shift divisor left by tracking
            // The bits shifted off the top of the dividend become the extra top digit of the
            // normalized dividend, kept in temp[0].
            remainderDigit = ShiftLeft(remainder, dividend, tracking, (ushort)(ndigitsYAct + ndigitsDif));
            byte[] normalizedNum = remainder;

            temp[0] = remainderDigit;
            remainderDigit = 0;
            quotientDigit = 0;
            for (idxCalc = (short)ndigitsDif; idxCalc >= 0; idxCalc--)
            {
                byte carry;
                bool carry_generated = false;
                temp[1] = temp[0];                 // Copy MS of temp to LS of temp
                temp[0] = normalizedNum[idxCalc + ndigitsYAct - 1];			// Set next MS of temp from the normalized operand
                // The quotient digit is estimated from the top two remainder digits divided by the
                // top divisor digit. Because the divisor is normalized, the estimate is at most
                // two above the true digit.
                carry = DivideDigit(ref quotientDigit, ref remainderDigit, temp, divisor[ndigitsYAct - 1]);
                // An estimate wider than one digit is clamped to 0xff, and the partial remainder
                // is recomputed for that value.
                if (carry > 0)
                {
                    quotientDigit = 0xff;
                    remainderDigit = normalizedNum[idxCalc + ndigitsYAct - 1];
                    remainderDigit += divisor[ndigitsYAct - 1];
                    if (remainderDigit < divisor[ndigitsYAct - 1])	// Digit overflow
                        carry_generated = true;
                }
                // This tests the estimate against the second divisor digit and lowers it up to
                // twice, as long as the remainder digit has not overflowed.
                if (quotientDigit > 0 && !carry_generated && EstimateTooLarge(quotientDigit, remainderDigit, divisor[ndigitsYAct - 2], normalizedNum[idxCalc + ndigitsYAct - 2]) > 0)
                {
                    quotientDigit--;
                    remainderDigit += divisor[ndigitsYAct - 1];
                    if (remainderDigit >= divisor[ndigitsYAct - 1])	// No overflow, check the estimate again
                    {
                        if (EstimateTooLarge(quotientDigit, remainderDigit, divisor[ndigitsYAct - 2], normalizedNum[idxCalc + ndigitsYAct - 2]) > 0)
                            quotientDigit--;
                    }
                }
                // A nonzero top digit after the subtraction means the estimate was still one too
                // large. Decrementing it and adding the divisor back corrects that.
                tooLarge = (MultiplySubtract(temp[1], normalizedNum, (ushort)idxCalc, divisor, quotientDigit, ndigitsYAct) > 0);
                quotient[idxCalc] = quotientDigit;
                if (tooLarge)
                {
                    quotient[idxCalc]--;
                    AddArrays(normalizedNum, (ushort)idxCalc, normalizedNum, (ushort)idxCalc, divisor, ndigitsYAct);
                }
                // The next iteration takes this digit as the top of its two digit window.
                temp[0] = normalizedNum[idxCalc + ndigitsYAct - 1];
            }
            // Cleanup residuals
            for (idxCalc = (short)ndigitsYAct; idxCalc < ndigitsDif + ndigitsYAct; idxCalc++)
            {
                normalizedNum[idxCalc] = 0;
            }
            // Shifting right by tracking undoes the normalization, leaving the true remainder.
            ShiftRight(remainder, remainder, tracking, ndigitsYAct);
            ShiftRight(divisor, divisor, tracking, ndigitsYAct);
            return 0;
        }

        //
        // Performs multi-precision modulo reduction, calculating the remainder
        // and placing it in the destination array.
        //
        private void Reduce(byte[] result,
                            byte[] dividend,
                            ushort dividendLength,
                            byte[] modulus,
                            ushort modulusLength,
                            byte[] quotient, byte[] remainder)
        {
            /* Perform modulo reduction. */
            Divide(quotient, remainder, dividend, dividendLength, modulus, modulusLength);
            // Only modulusLength digits of the remainder are kept. A remainder is always smaller
            // than the modulus.
            CopyArray(result, remainder, modulusLength);
        }

        //
        // Performs multi-precision modulo square, where result = operand^2 % modulus.
        //
        private void ModSquare(byte[] result,
                               byte[] operand,
                               byte[] modulus,
                               ushort length,
                               byte[] product, byte[] quotient, byte[] remainder)
        {
            Square(product, operand, length);
            // The square is 2 * length digits long and is reduced back to length digits.
            Reduce(result, product, (ushort)(length * 2), modulus, length, quotient, remainder);
        }

        //
        // Performs multi-precision multiply, where result = op1 * op2,
        // the result being 2 * length digits long.
        //
        private void Multiply(byte[] result,
                              byte[] op1,
                              byte[] op2,
                              ushort length)
        {
            ushort innercntr, outercntr;
            byte[] tempLongResult = new byte[2];
            byte loopcarry;
            /* Perform multiplication. */
            for (innercntr = 0; innercntr < 2 * length; innercntr++)
            {
                result[innercntr] = 0;
            }
            for (outercntr = 0; outercntr < length; outercntr++)
            {
                // A zero multiplier digit adds nothing, and the top digit of that row stays 0.
                if (op2[outercntr] == 0)
                {
                    result[outercntr + length] = 0;
                }
                else
                {
                    loopcarry = 0;
                    for (innercntr = 0; innercntr < length; innercntr++)
                    {
                        MultiplyDigit(tempLongResult, op1[innercntr], op2[outercntr]);
                        tempLongResult[0] += loopcarry;
                        if (tempLongResult[0] < loopcarry)	// Handle overflow
                            tempLongResult[1] += 1;

                        tempLongResult[0] += result[innercntr + outercntr];
                        if (tempLongResult[0] < result[innercntr + outercntr])	// Handle wraparound.
                        {
                            tempLongResult[1] += 1;
                        }
                        result[innercntr + outercntr] = tempLongResult[0];
                        loopcarry = tempLongResult[1];
                    }
                    // The row's final carry becomes a new top digit, since that position has not
                    // been written by earlier rows.
                    result[outercntr + length] = loopcarry;
                }
            }
        }

        //
        // Performs multi-precision modulo multiply, where result = (op1 * op2) % modulus.
        //
        private void ModMultiply(byte[] result, byte[] op1, byte[] op2, byte[] modulus, ushort length,
                                 byte[] product, byte[] quotient, byte[] remainder)
        {
            /* Perform modular multiplication. */
            Multiply(product, op1, op2, length);
            Reduce(result, product, (ushort)(length * 2), modulus, length, quotient, remainder);
        }


        //
        // Prepares the iterative exponentiation yout = x^e % m.
        //
        // The exponent is processed from its most significant set bit,
        // one bit per call of Update.
        // 
        public void Init(byte[] yout, byte[] x,
                         byte[] e, byte[] m, ushort ndigits)
        {
            // The 128 byte work buffers hold 2 * ndigits digits, so ndigits can be at most 64.
            doubleDigits = (ushort)(ndigits * 2);
            ClearArray(productBuffer, doubleDigits);
            ClearArray(quotientBuffer, doubleDigits);
            ClearArray(remainderBuffer, doubleDigits);
            ClearArray(modulusBuffer, ndigits);
            ClearArray(accumulator, ndigits);
            // yout is cleared first, so it reads as zero until the final step copies the result.
            ClearArray(yout, ndigits);

            // Main inputs to the exponentiation algorithm:
            CopyArray(modulusBuffer, m, ndigits);

            // The index is one above the current digit, so the top nonzero exponent digit is
            // e[exponentDigitIndex - 1].
            exponentDigitIndex = CountDigits(e, ndigits);
            exponentBitMask = 0x080;
            // This finds the highest set bit within the top nonzero exponent digit.
            while (exponentBitMask > 0)
            {
                if ((e[exponentDigitIndex - 1] & exponentBitMask) > 0)
                    break;
                exponentBitMask >>= 1;
            }
            // The top set bit of the exponent is consumed here by starting the accumulator at x,
            // so Update begins at the next lower bit. For e = 5 (binary 101): accumulator = x,
            // then bit 1 squares to x^2, then bit 0 squares to x^4 and multiplies to x^5.
            NextExponentBit(ref exponentBitMask, ref exponentDigitIndex);	// Skip first iteration

            // The accumulator holds x^(bits processed so far) mod m across Update calls.
            CopyArray(accumulator, x, ndigits);
        }

        //
        // One iteration of exponentiation routine.
        // Returns true when the result has been written to yout.
        //
        public bool Update(byte[] yout, byte[] x, byte[] e, ushort ndigits)
        {
            try
            {
                ModSquare(accumulator, accumulator,
                          modulusBuffer, ndigits, productBuffer, quotientBuffer, remainderBuffer);

                // This is left-to-right binary exponentiation: every bit squares, and only a
                // set bit also multiplies by x.
                if ((e[exponentDigitIndex - 1] & exponentBitMask) > 0)
                    ModMultiply(accumulator, accumulator, x, modulusBuffer, ndigits,
                                productBuffer, quotientBuffer, remainderBuffer);
                NextExponentBit(ref exponentBitMask, ref exponentDigitIndex);
                // A nonzero index means exponent bits remain, so the caller must call Update
                // again. The result is copied out only after the lowest bit.
                if (exponentDigitIndex != 0)
                    return false;
                CopyArray(yout, accumulator, ndigits);
            }
            catch
            {
                // On any failure the whole output is cleared and the error is passed on to the caller.
                Array.Clear(yout, 0, yout.Length);
                throw;
            }
            return true;
        }
    }
}

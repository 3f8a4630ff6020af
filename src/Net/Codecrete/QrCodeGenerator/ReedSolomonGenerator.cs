/*
 * Computes Reed–Solomon error-correction bytes over GF(256), using the reduction polynomial 0x11D.
 * The constructor builds the generator polynomial for one degree, and GetRemainder then divides
 * each data block by it. The remainder it returns holds the correction bytes.
 */
using System;

namespace Net.Codecrete.QrCodeGenerator;

internal class ReedSolomonGenerator
{
    private readonly byte[] _coefficients;

    internal ReedSolomonGenerator(int degree)
    {
        if (degree < 1 || degree > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(degree), "Degree out of range");
        }

        // Coefficients run from highest to lowest power, and the leading coefficient of 1 is left
        // out; the polynomial starts as the constant 1.
        _coefficients = new byte[degree];
        _coefficients[degree - 1] = 1;

        uint root = 1;
        // Each step multiplies the polynomial by (x − root), with the roots 1, 2, 4, … being
        // successive powers of 0x02.
        for (var step = 0; step < degree; step++)
        {
            for (var index = 0; index < _coefficients.Length; index++)
            {
                _coefficients[index] = Multiply(_coefficients[index], root);
                if (index + 1 < _coefficients.Length)
                {
                    _coefficients[index] ^= _coefficients[index + 1];
                }
            }

            root = Multiply(root, 0x02);
        }
    }

    internal byte[] GetRemainder(byte[] data)
    {
        Objects.RequireNonNull(data);

        var remainder = new byte[_coefficients.Length];
        foreach (var value in data)
        {
            // Polynomial long division: the incoming byte plus the leading remainder term gives
            // the factor, the remainder shifts by one term, and factor × generator is then
            // subtracted.
            var factor = (uint)(value ^ remainder[0]);
            Array.Copy(remainder, 1, remainder, 0, remainder.Length - 1);
            remainder[remainder.Length - 1] = 0;
            for (var index = 0; index < remainder.Length; index++)
            {
                remainder[index] ^= Multiply(_coefficients[index], factor);
            }
        }

        return remainder;
    }

    /// <summary>
    /// Shift-and-add multiplication: bits of y are taken from high to low, and 0x11D is XORed in
    /// whenever the product overflows bit 7.
    /// </summary>
    private static byte Multiply(uint x, uint y)
    {
        uint product = 0;
        for (var bit = 7; bit >= 0; bit--)
        {
            product = (product << 1) ^ ((product >> 7) * 0x11D);
            product ^= ((y >> bit) & 1) * x;
        }

        return (byte)product;
    }
}

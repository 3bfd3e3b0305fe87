using System;

namespace Dalmera.Терминал
{
    static class convert
    {
        /// <summary>
        /// Перитит от сумму в рублях в копейки
        /// </summary>
        /// <param name="s">Сумма</param>
        public static int to_коп(decimal s)
        {
            var x = s * 100;
            // Decimal multiplication is exact, so 12.345 becomes 1234.5 and is rejected, while
            // 12.34 gives 1234.
            if ((x % 1) != 0)
            {
                throw new InvalidOperationException("Сумма не может иметь дробное количество копеек");
            }

            // Amounts beyond the int range throw OverflowException here.
            return (int)x;
        }

    }
}

using System;
using System.Windows.Forms;

namespace Helpers.Winforms {
    public static class Extentions {

        /// <summary>
        /// Returns default(T) for a failed cast and, for a value-type T, for a row with no bound
        /// item.
        /// </summary>
        public static T GetDataBoundItemOrDefault<T>(this DataGridViewRow row) {
            try {
                return ((T)row.DataBoundItem);
            } catch {
                return default(T);
            }
        }


        /// <summary>
        /// Получает значение введённое в блок текста
        /// </summary>
        public static T? GetValue<T>(this TextBox textbox) where T : struct {
            return textbox.GetValue<T>(false);
        }

        /// <summary>
        /// Получает значение введённое в блок текста
        /// </summary>
        /// <param name="throw">генерировать исключение при ошибке или возвращать null</param>
        public static T? GetValue<T>(this TextBox textbox, bool @throw) where T : struct {
            // Empty or whitespace-only text yields null even when throw is set.
            if(String.IsNullOrEmpty(textbox.Text) || String.IsNullOrEmpty(textbox.Text.Trim()))
                return null;

            try {
                // Parsing follows the current culture, so the decimal separator depends on it.
                var value = Convert.ChangeType(textbox.Text, typeof(T));
                return (T?)value;
            } catch {
                if(@throw)
                    throw;
                return null;
            }
        }
    }
}

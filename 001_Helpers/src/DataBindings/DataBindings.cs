using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows.Forms;
using System.Diagnostics;
using Helpers.Winforms;

namespace Helpers.DataBindings {
    /// <summary>
    /// Упрощает связывание элементов управления с данными.
    /// В частности, облегчает выбор значений в качестве  КОНТРОЛЬНОГО СВОЙСТВА, а всроенные
    /// методы расширения позволяют задавать форматирование значения через функцию.
    /// </summary>
    public static class DataBindings
    {
        /// <summary>
        /// использовать только TDataProperty и TControlProperty - остальное выводится
        /// </summary>
        public static Binding DataBindings_Add<TControl, TData, TControlProperty, TDataProperty>(
            this TControl Ctl,
            Expression<Func<TControl, TControlProperty>> controlPropertySelector,
            TData data,
            Expression<Func<TData, TDataProperty>> dataPropertySelector
            ) where TControl : IBindableComponent
        {
            // Same as AddBinding; both selectors must be plain member accesses such as c =>
            // c.Text.
            return Ctl.AddBinding(controlPropertySelector,data, dataPropertySelector);
        }


        /// <summary>
        /// использовать только TDataProperty и TControlProperty - остальное выводится
        /// </summary>
        public static Binding AddBinding<TControl, TData, TControlProperty, TDataProperty>(
            this TControl Ctl,
            Expression<Func<TControl, TControlProperty>> controlPropertySelector,
            TData data,
            Expression<Func<TData, TDataProperty>> dataPropertySelector
            ) where TControl : IBindableComponent
        {
            // Only the last member name is taken, so x => x.A.B binds to "B" on data, not to a
            // path.
            var ControlPropertyName = getName(controlPropertySelector);
            var DataPropertyName = getName(dataPropertySelector);
            // Formatting is always enabled; writes to data follow the collection's
            // DefaultDataSourceUpdateMode.
            return Ctl.DataBindings.Add(ControlPropertyName, data, DataPropertyName, formattingEnabled: true, updateMode: Ctl.DataBindings.DefaultDataSourceUpdateMode);
        }

        /// <summary>
        /// The data property is given by name and is not checked here.
        /// </summary>
        public static Binding DataBindings_Add<TControl, TData, TControlProperty, TDataProperty>(
            this TControl Ctl,
            Expression<Func<TControl, TControlProperty>> controlPropertySelector,
            object data,
            string dataProperty
            ) where TControl : IBindableComponent
        {
            var ControlPropertyName = getName(controlPropertySelector);
            return Ctl.DataBindings.Add(ControlPropertyName, data, dataProperty, formattingEnabled: true, updateMode: Ctl.DataBindings.DefaultDataSourceUpdateMode);
        }

        /// <summary>
        /// получает имя члена
        /// </summary>
        internal static string getName<T, R>(Expression<Func<T, R>> F) {
            // The body must be a MemberExpression; a selector that converts or calls a method,
            // e.g. x => (object)x.Id, throws InvalidCastException.
            var b = (MemberExpression)F.Body;
            return b.Member.Name;
        }

      /// <summary>
      /// Builds a Format handler that converts only values F can take, and only when the control
      /// can accept Tout; anything else passes through unchanged.
      /// </summary>
      private static ConvertEventHandler formatter_from_func<Tin, Tout>(Func<Tin, Tout> F) {
        return (object sender, ConvertEventArgs e) => {
          // отсеиваем неверные типы
          if(!e.DesiredType.IsAssignableFrom(typeof(Tout)))
            return;

          // отсееваем неверные типы
          if(e.Value != null && !(e.Value is Tin))
            return;

          // A null value passes the type check; for a value-type Tin the cast throws and the
          // result becomes default(Tout).
          try {
            // если тип не соответствует - поле просто не будет преобразовано
            var val = (Tin)e.Value;
            var f_val = F.Invoke(val);
            e.Value = f_val;
          } catch(Exception ex) {
            // Debug.Print runs only in DEBUG builds; e.Value here is still the input, since F
            // threw before it was replaced.
            System.Diagnostics.Debug.Print("Ошибка форматирования<{1},{2}>: Форматировалось '{3}', Исключение: {0}", ex, typeof(Tin).Name, typeof(Tout).Name, e.Value);
            e.Value = default(Tout);
          }
        };
      }

      /// <summary>
      /// Creates a separate Binding per collection, because a Binding belongs to one control only;
      /// results keep the order of C.
      /// </summary>
      private static Binding[] add_Formatter<Tin, Tout>(
        string property,
        object binding_source,
        string dataMember,
        Func<Tin, Tout> F,
        params ControlBindingsCollection[] C
      ) {
        var f_eh = formatter_from_func(F);

        var result = new Binding[C.Length];
        for(int i = 0; i < C.Length; i++){
          var c = C[i];
          // Never: the formatted value is only shown, and control edits are not written back,
          // since F has no inverse.
          var n = new Binding(property, binding_source, dataMember, formattingEnabled: true, dataSourceUpdateMode: DataSourceUpdateMode.Never);
          result[i] = n;
          // The handler is attached before Add so that the first value pushed into the control is
          // already formatted.
          n.Format += f_eh.Invoke;
          c.Add(n);
          // Re-reads the current value so the control shows F's result at once.
          n.ReadValue();
        }

        return result;
      }


      public static void Add_Formatter<Tin,Tout>(
        string property,
        object binding_source,
        string dataMember,
        Func<Tin, Tout> F,
        params Control[] C
      ) =>
        add_Formatter(
          property: property,
          binding_source: binding_source,
          dataMember: dataMember,
          F: F,
          C: Array.ConvertAll(C, c => c.DataBindings)
        );

            /// <summary>
            /// Добавляет вывод данных через лямбда-выражение
            /// </summary>
            /// <param name="binding_source">Источник данных</param>
            /// <param name="dataMember">Свойство для привязки в источнике данных</param>
            public static void Add_Formatter<Tin, Tout>(this Control c, string property, object binding_source, string dataMember, Func<Tin, Tout> F) =>
        Add_Formatter(property, binding_source, dataMember, F, c);

      /// <summary>
      /// Without a data member the value handed to F is binding_source itself (for a list, its
      /// current item), so Tin must match that.
      /// </summary>
      public static void Add_Formatter<Tin, Tout>(this Control c, string property, object binding_source, Func<Tin, Tout> F) =>
        Add_Formatter(c, property, binding_source, null, F);


            /// <summary>
            /// Only adds a handler and does not re-read; each call adds another, and later handlers
            /// see the value earlier ones produced.
            /// </summary>
            public static void Add_Formatter<Tin, Tout>(this Binding B, Func<Tin, Tout> F) {
                B.Format += formatter_from_func(F);
            }
      

            public static void Remove(this ControlBindingsCollection databinding, string property) {
                // The indexer returns null for an unbound property, so removing a missing binding
                // does nothing.
                var binding_to_remove = databinding[property];
                if(binding_to_remove != null)
                    databinding.Remove(binding_to_remove);
            }
      /*
       * Существует набор довольно полезных функций для создания биндингов с использованием лямбд
       * Для своего назначения он весьма полезен, но неудобен в случае жета записи наборов биндингов
       * и, кроме того, не присутсвует функциии задания кода форматирования Binding
       * 
       * Этот код не просто вставляет лишние функции и методы расширения, но ещё и реализует их на более
       * высоком уровне
       */

      #region Функции, находящиеся на стадии теста

      /// <summary>
      /// Создаёт привязку и навешивает функцию форматирования. 
      /// </summary>
      public static Binding Add_Formatter<Tin, Tout>(
        this ControlBindingsCollection databinding,
        string property,
        object binding_source,
        string dataMember,
        Func<Tin, Tout> F
      ) =>
        add_Formatter(property, binding_source, dataMember, F, databinding)[0];
      
      /// <summary>
      /// Создаёт привязку и навешивает функцию форматирования. 
      /// </summary>
      public static Binding Add_Formatter<Tin, Tout>(
        this ControlBindingsCollection databinding,
        string property,
        object binding_source,
        Func<Tin, Tout> F
      ) =>
        databinding.Add_Formatter(property, binding_source, null, F);

      /// <summary>
      /// Обновляет все привязки
      /// </summary>
      public static void ReadAll(this ControlBindingsCollection Databindings) {
        // Pulls values from the data source into the controls, replacing edits not yet written.
        foreach(Binding binding in Databindings)
          binding.ReadValue();
      }

      /// <summary>
      /// Записывает все привязки
      /// </summary>
      public static void WriteAll(this ControlBindingsCollection Databindings) {
        // Pushes control values into the data source whatever each binding's DataSourceUpdateMode
        // is.
        foreach(Binding binding in Databindings)
          binding.WriteValue();
      }

      /// <summary>
      /// Записывает значения во все биндинги указанных контролов
      /// </summary>
      /// <param name="stop_control_updates">устанавливает режим обновления данных в Control-биндингах на "никогда" (если true)</param>
      /// <param name="ctls">элементы управления, для которых необходимо вызвать метод WriteValue для всех их биндингов</param>
      public static void WriteAll(bool stop_control_updates, params Control[] ctls) {
        // Never stops each control from reloading and reformatting while its value is written;
        // nothing here restores the mode afterwards.
        if(stop_control_updates)
          foreach(var ctl in ctls)
            foreach(Binding bind in ctl.DataBindings)
              bind.ControlUpdateMode = ControlUpdateMode.Never;

        WriteAll(ctls);
      }
      #endregion

      /// <summary>
      /// Устанавливает указанный режим обновления данных в связках элемента управления
      /// </summary>
      public static void SetControlsUpdateMode(this BindingsCollection bindings, ControlUpdateMode mode) {
        foreach(Binding binding in bindings)
          binding.ControlUpdateMode = mode;
      }

      /// <summary>
      /// Устанавливает указанный режим обновления данных для всех связок элементов управления
      /// </summary>
      public static void SetControlsUpdateMode(this BindingSource bindingSource, ControlUpdateMode mode) {
        // Covers the bindings of every control bound through this source's CurrencyManager.
        bindingSource.CurrencyManager.Bindings.SetControlsUpdateMode(mode);
      }

      /// <summary>
      /// Устанавливает режим обновления данных "никогда" для всех связок элементов управления.
      /// </summary>
      /// <param name="bindings">Используйте StartControlUpdate чтобы вернуть режим в исходное состояние</param>
      public static void StopControlUpdates(this BindingsCollection bindings) {
        bindings.SetControlsUpdateMode(ControlUpdateMode.Never);
      }

      /// <summary>
      /// Устанавливает режим обновления данных "никогда" для всех связок элементов управления.
      /// Используйте StartControlUpdate чтобы вернуть режим в исходное состояние
      /// </summary>
      public static void StopControlUpdates(this BindingSource bindingSource) {
        bindingSource.SetControlsUpdateMode(ControlUpdateMode.Never);
      }


      /// <summary>
      /// Устанавливает стандартный режим обновления данных (OnPropertyChanged) для всех связок элементов управления
      /// Используйте StopControlUpdate чтобы установить режим "никогда".
      /// </summary>
      public static void StartControlUpdates(this BindingsCollection bindings) {
        // Sets OnPropertyChanged, not the mode in effect before Stop, so any other mode set
        // earlier is lost.
        bindings.SetControlsUpdateMode(ControlUpdateMode.OnPropertyChanged);
      }

      /// <summary>
      /// Устанавливает стандартный режим обновления данных (OnPropertyChanged) для всех связок элементов управления
      /// Используйте StopControlUpdate чтобы установить режим "никогда".
      /// </summary>
      public static void StartControlUpdates(this BindingSource bindingSource) {
        bindingSource.SetControlsUpdateMode(ControlUpdateMode.OnPropertyChanged);
      }

      /// <summary>
      /// Устанавливает указанный режим обновления данных в связках
      /// </summary>
      public static void SetDataSourceUpdateMode(this BindingsCollection bindings, DataSourceUpdateMode mode) {
        foreach(Binding binding in bindings)
          binding.DataSourceUpdateMode = mode;
      }

      /// <summary>
      /// Устанавливает указанный режим обновления данных в связках элемента управления
      /// </summary>
      public static void SetDataSourceUpdateMode(this BindingSource bindingSource, DataSourceUpdateMode mode) {
        bindingSource.CurrencyManager.Bindings.SetDataSourceUpdateMode(mode);
      }

      /// <summary>
      /// Записывает все привязки связанного источника данных.
      /// </summary>
      public static void WriteAll(this BindingSource bindingSource) {
        WriteAll(bindingSource, false);
      }

      /// <summary>
      /// Записывает все привязки связанного источника данных.
      /// </summary>
      /// <param name="stop_control_updates">временно управляет режимом ControlUpdate в связках</param>
      public static void WriteAll(this BindingSource bindingSource, bool stop_control_updates) {
        if(stop_control_updates) {
          // If writing throws, StartControlUpdates is not reached and the bindings stay in Never.
          bindingSource.StopControlUpdates();
          bindingSource.CurrencyManager.Bindings.WriteAll();
          bindingSource.StartControlUpdates();
        }
        else
          bindingSource.CurrencyManager.Bindings.WriteAll();
      }




      /// <summary>
      /// Записывает все привязки
      /// </summary>
      public static void WriteAll(this BindingsCollection bindings) {
        foreach(Binding binding in bindings)
          binding.WriteValue();
      }

      /// <summary>
      /// Записывает значения во все биндинги указанных контролов
      /// </summary>
      public static void WriteAll(params Control[] ctls) {
        foreach(var ctl in ctls)
          ctl.DataBindings.WriteAll();
      }
  }

}

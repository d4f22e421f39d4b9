/*
 * Edits flag enums in a designer drop-down of checkboxes. It works for an enum-typed property, or
 * for a string property that names its enum type through nqWrappedEnumAttribute. EditValue turns
 * the current value into an int and checks every member whose bits are all present. It then shows
 * the list through IWindowsFormsEditorService, ORs the checked members together, and returns an
 * enum or its string form to match the property type.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.ComponentModel;

namespace TubeBase
{
    public class nqFlaggedEnumEditor : UITypeEditor
    {
        #region Constructors

        public nqFlaggedEnumEditor()
        {
        }

        #endregion

        #region Method Overrides

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            bool bEnumEnabled = false;
            Type enumType = null;
            Type pType = null;
            // -1 is replaced on every path that sets bEnumEnabled, so it never reaches the list.
            int iValue = -1;
            if ((context != null) && (context.Instance != null) &&
                (context.PropertyDescriptor != null) && (provider != null))
            {
                pType = context.PropertyDescriptor.PropertyType;

                if (pType.IsEnum)
                {
                    enumType = pType;
                    iValue = (int)value;
                    bEnumEnabled = true;
                }
                else if (pType == typeof(string))
                {
                    nqWrappedEnumAttribute att = context.PropertyDescriptor.Attributes[typeof(nqWrappedEnumAttribute)] as nqWrappedEnumAttribute;
                    if ((att != null) && (att.EnumType != null) && (att.EnumType.IsEnum))
                    {
                        enumType = att.EnumType;
                        // Parsing ignores case, so "a, b" and "A, B" give the same bits. The cast
                        // to int requires the enum's underlying type to be int, otherwise it
                        // throws InvalidCastException.
                        iValue = (int)Enum.Parse(enumType, value.ToString(), true);
                        bEnumEnabled = true;
                    }
                }
            }

            if (bEnumEnabled)
            {
                CheckedListBox lb = new CheckedListBox();
                lb.CheckOnClick = true;

                IWindowsFormsEditorService edSvc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                #region Add the enum items

                var enumNames = Enum.GetNames(enumType);
                for (var i = 0; i < enumNames.GetLength(0); i++)
                {
                    var item = enumNames[i];
                    var flag = (int)Enum.Parse(enumType, item);
                    // A member is checked only if it is nonzero and all its bits are set: with
                    // A=1, B=2, AB=3 and a value of 1, only A is checked, and a zero-valued member
                    // is never checked.
                    bool @checked = (flag != 0 && (iValue & flag) == flag);
                    lb.Items.Add(item, @checked);
                }
                #endregion

                // Show the control
                edSvc.DropDownControl(lb);

                // Return the value
                #region Calculate the flags

                int selectedValue = 0;
                // Runs after DropDownControl returns when the drop-down closes. Items were added
                // as strings, so each casts back to a name, and checking none yields 0.
                foreach (string item in lb.CheckedItems)
                {
                    selectedValue |= (int)Enum.Parse(enumType, item);
                }
                #endregion

                if (pType.IsEnum)
                {
                    return Enum.ToObject(enumType, selectedValue);
                }
                else
                {
                    // String properties receive the combined value's ToString text, which
                    // Enum.Parse above reads back on the next edit.
                    return Enum.ToObject(enumType, selectedValue).ToString();
                }
            }

            // Without a context, instance, property descriptor, provider or usable enum type, the
            // value comes back unchanged.
            return value;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            // base.GetEditStyle returns None, so no drop-down button appears without a context
            // instance.
            if ((context != null) && (context.Instance != null))
            {
                return UITypeEditorEditStyle.DropDown;
            }
            return base.GetEditStyle(context);
        }

        #endregion
    }
    public sealed class nqWrappedEnumAttribute : Attribute
    {
        #region Fields

        private Type enumType;

        #endregion

        #region Constructors

        public nqWrappedEnumAttribute(Type enumType)
        {
            // A null enumType throws NullReferenceException on IsEnum rather than the
            // ArgumentException below.
            if (enumType.IsEnum)
            {
                this.enumType = enumType;
            }
            else
            {
                throw new ArgumentException("enumType must of a type of enum", "enumType");
            }
        }

        #endregion

        #region Properties

        public Type EnumType
        {
            get
            {
                return this.enumType;
            }
        }

        #endregion
    }
}

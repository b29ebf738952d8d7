/*
 * Supplies drop-down value lists for string properties shown in a property grid. Each converter is
 * paired with a small holder class, and it hands that class's static array to the grid as the
 * standard values. The converters only read the arrays, so the choices offered are whatever each
 * array holds at the moment the grid asks.
 */
using System.ComponentModel;
using System.Windows.Forms;
using PelsaVo.identity;

namespace PelsaVo.identity
{
    //======================= поддержка списка адресов эл. почты =====================
    class emailsenum
    {
        //для вывода 
        internal static string[] _emails;
    }

    /// <summary>
    /// Attached to a property, this makes the grid offer the addresses held in emailsenum._emails.
    /// </summary>
    public class EmailsConverter : StringConverter
    {
        //разрешить список значений
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // Returning true makes the grid show a drop-down. GetStandardValuesExclusive is not
            // overridden, so the base StringConverter answers false and a typed value outside the
            // list is still accepted.
            return true;
        }

        //список значений 
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The shared static array is wrapped as it is right now. Assigning a different array
            // to emailsenum._emails changes the list the next time the drop-down opens.
            return new TypeConverter.StandardValuesCollection(emailsenum._emails);
        }

    }

    //=========================== список телефонов =============================
    class phonesenum
    {
        //для вывода 
        internal static string[] _phones;
    }

    /// <summary>
    /// Works the same way as EmailsConverter but reads phonesenum._phones.
    /// </summary>
    public class PhonesConverter : StringConverter
    {
        //разрешить список значений
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        //список значений 
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new TypeConverter.StandardValuesCollection(phonesenum._phones);
        }

    }


    //=========================== список номеров мобильных телефонов =============================
    class mobilesenum
    {
        //для вывода 
        internal static string[] _mobiles;
    }

    /// <summary>
    /// Works the same way as EmailsConverter but reads mobilesenum._mobiles.
    /// </summary>
    public class MobilesConverter : StringConverter
    {
        //разрешить список значений
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        //список значений 
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new TypeConverter.StandardValuesCollection(mobilesenum._mobiles);
        }
    }

}

// Stand-in for Boo.Lang.Runtime.RuntimeServices, Boo's late-bound member and operator lookup:
// a small working replacement with only the members that the decompiled game scripts call.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace Boo.Lang.Runtime
{
    public static class RuntimeServices
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DoNotWrapExceptions;

        public static object GetSlice(object target, string name, object[] args)
        {
            object key = args[0];
            switch (target)
            {
                case Hash hash:
                    return hash[key];
                case string text:
                    return text[NormalizeStringIndex(text, UnboxInt32(key))];
                default:
                    IList list = (IList)target;
                    int index = UnboxInt32(key);
                    return list[index < 0 ? index + list.Count : index];
            }
        }

        public static int Len(object target) => target is string text ? text.Length : ((ICollection)target).Count;

        public static string Mid(string text, int begin, int end)
        {
            begin = NormalizeStringIndex(text, begin);
            end = NormalizeStringIndex(text, end);
            return text.Substring(begin, end - begin);
        }

        public static int NormalizeArrayIndex(Array array, int index) => index < 0 ? index + array.Length : index;

        public static int NormalizeStringIndex(string text, int index) => index < 0 ? index + text.Length : index;

        public static int UnboxInt32(object value) => System.Convert.ToInt32(value);

        public static object GetProperty(object target, string name)
        {
            Type type = target.GetType();
            PropertyInfo property = type.GetProperty(name, Members);
            if (property != null)
            {
                return property.GetValue(target, Members, null, null, null);
            }
            return type.GetField(name, Members).GetValue(target);
        }

        // Sets a member of target in place; a boxed struct is changed inside its box.
        public static void SetProperty(object target, string name, object value)
        {
            Type type = target.GetType();
            PropertyInfo property = type.GetProperty(name, Members);
            if (property != null)
            {
                property.SetValue(target, System.Convert.ChangeType(value, property.PropertyType), Members, null, null, null);
                return;
            }
            FieldInfo field = type.GetField(name, Members);
            field.SetValue(target, System.Convert.ChangeType(value, field.FieldType));
        }

        public static object Invoke(object target, string name, object[] args)
        {
            foreach (MethodInfo method in target.GetType().GetMethods(Members).Where(m => m.Name == name))
            {
                object[] converted = Fit(method.GetParameters(), args);
                if (converted != null)
                {
                    return method.Invoke(target, Members, null, converted, null);
                }
            }
            throw new MissingMethodException(target.GetType().Name, name);
        }

        public static object InvokeBinaryOperator(string name, object lhs, object rhs)
        {
            switch (name)
            {
                case "op_Member":
                    return op_Member(lhs, (IList)rhs);
                case "op_NotMember":
                    return !op_Member(lhs, (IList)rhs);
                case "op_Addition" when lhs is string || rhs is string:
                    return string.Concat(lhs, rhs);
            }
            if (IsNumber(lhs) && IsNumber(rhs))
            {
                return Arithmetic(name, lhs, rhs);
            }
            object[] args = { lhs, rhs };
            foreach (MethodInfo method in lhs.GetType().GetMethods().Concat(rhs.GetType().GetMethods()).Where(m => m.IsStatic && m.Name == name))
            {
                object[] converted = Fit(method.GetParameters(), args);
                if (converted != null)
                {
                    return method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, converted, null);
                }
            }
            throw new InvalidOperationException(name + " is not defined for " + lhs.GetType().Name + " and " + rhs.GetType().Name);
        }

        public static bool op_Member(object item, IList list) => list.Cast<object>().Any(each => EqualityOperator(each, item));

        public static bool op_NotMember(object item, IList list) => !op_Member(item, list);

        public static string op_Addition(string lhs, object rhs) => lhs + rhs;

        public static bool EqualityOperator(object lhs, object rhs)
        {
            if (IsNumber(lhs) && IsNumber(rhs))
            {
                return System.Convert.ToDouble(lhs) == System.Convert.ToDouble(rhs);
            }
            return Equals(lhs, rhs);
        }

        public static bool ToBool(object value)
        {
            if (value == null)
            {
                return false;
            }
            if (value is bool flag)
            {
                return flag;
            }
            if (IsNumber(value))
            {
                return System.Convert.ToDouble(value) != 0;
            }
            MethodInfo conversion = value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == typeof(bool));
            return conversion == null || (bool)conversion.Invoke(null, new[] { value });
        }

        public static object Coerce(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            return System.Convert.ChangeType(value, type);
        }

        private static bool IsNumber(object value) => value is int || value is long || value is float || value is double;

        /// <summary>
        /// Only these four operators and op_LessThan are handled here. Any other name,
        /// op_GreaterThan or op_Modulus among them, throws InvalidOperationException, where Boo's
        /// runtime computes them for numbers. The result takes the wider of the two types, so int 7
        /// / long 2 gives long 3.
        /// </summary>
        private static object Arithmetic(string name, object lhs, object rhs)
        {
            Type type = new[] { typeof(int), typeof(long), typeof(float), typeof(double) }.Last(t => t == lhs.GetType() || t == rhs.GetType());
            double a = System.Convert.ToDouble(lhs);
            double b = System.Convert.ToDouble(rhs);
            bool whole = type == typeof(int) || type == typeof(long);
            if (name == "op_LessThan")
            {
                return a < b;
            }
            double result = name switch
            {
                "op_Addition" => a + b,
                "op_Subtraction" => a - b,
                "op_Multiply" => a * b,
                "op_Division" => whole ? Math.Truncate(a / b) : a / b,
                _ => throw new InvalidOperationException(name)
            };
            return System.Convert.ChangeType(result, type);
        }

        // The arguments converted to the parameters' types, or null where they don't fit.
        private static object[] Fit(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length)
            {
                return null;
            }
            object[] converted = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (args[i] == null ? type.IsValueType : !type.IsInstanceOfType(args[i]) && !(type.IsPrimitive && IsNumber(args[i])))
                {
                    return null;
                }
                converted[i] = args[i] == null || type.IsInstanceOfType(args[i]) ? args[i] : System.Convert.ChangeType(args[i], type);
            }
            return converted;
        }
    }
}

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace RaldaNo.TDMessage.Core
{
	public static class MessageTools
	{
		public static bool IsSubclassOfRawGeneric(Type generic, Type toCheck)
		{
			var definition = generic.IsGenericType ? generic.GetGenericTypeDefinition() : generic;
			// Starting at the base type keeps the generic definition itself from matching.
			for (var type = toCheck.BaseType; type != null; type = type.BaseType)
				if ((type.IsGenericType ? type.GetGenericTypeDefinition() : type) == definition) return true;

			return false;
		}

		/// <summary>
		/// Returns a Func (or Action) delegate of the static method's own parameter and return types.
		/// </summary>
		public static Delegate CreateDelegate(MethodInfo method)
		{
			var types = method.GetParameters().Select(p => p.ParameterType).Append(method.ReturnType).ToArray();
			return method.CreateDelegate(Expression.GetDelegateType(types));
		}
	}
}

/*
 * Keeps a process-wide registry of message broker providers for each T, keyed by name and guarded
 * by one lock. Registering loads an assembly, takes the first type that
 * MessageTools.IsSubclassOfRawGeneric accepts against MessageBrokerProvider<T>, closes that type
 * over T and builds it through its parameterless constructor. A name that is already registered
 * returns the existing instance without loading anything. Lookups return null for unknown names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RaldaNo.Logger;

namespace RaldaNo.TDMessage.Core
{
	public static class MessageBrokerManager<T>
	{
		public static MessageBrokerProvider<T> Default => GetProvider(DefaultProviderName);

		/// <summary>
		/// The name is checked under the lock before Assembly.Load, so a repeat registration never
		/// loads the assembly. The nested call takes the same lock again, which Monitor allows on
		/// the owning thread.
		/// </summary>
		public static MessageBrokerProvider<T> RegisterProvider(string name, string assemblyName)
		{
			lock (m_ProvidersLocker)
			{
				if (m_Providers.ContainsKey(name)) return m_Providers[name];

				var assembly = Assembly.Load(assemblyName);
				if (assembly == null) throw new Exception("Failed to load the assembly \"" + assemblyName + "\".");

				return RegisterProvider(name, assembly);
			}
		}

		public static MessageBrokerProvider<T> RegisterProvider(string name, Assembly assembly)
		{
			m_Log.DebugFormat("Registering {0}...", name);

			lock (m_ProvidersLocker)
			{
				if (m_Providers.ContainsKey(name))
				{
					m_Log.DebugFormat("{0} is already registered.", name);
					return m_Providers[name];
				}

				// Takes the first match in GetTypes order. MakeGenericType below needs that type
				// to be an open generic definition with exactly one type parameter, or it throws.
				var providerType = (from type in assembly.GetTypes() where MessageTools.IsSubclassOfRawGeneric(typeof(MessageBrokerProvider<T>), type) select type).FirstOrDefault();
				if (providerType != null)
				{
					var closedProviderType = providerType.MakeGenericType(typeof(T));

					var constructor = closedProviderType.GetConstructor(Type.EmptyTypes);
					if (constructor == null)
						throw new Exception("The type \"" + providerType.Name + "\" doesn't a have constructor without parameters.");

					m_Providers[name] = constructor.Invoke(null) as MessageBrokerProvider<T>;
					m_Log.DebugFormat("{0} is registered.", name);

					return m_Providers[name];
				}
			}

			// Reached only when no type matched, after the lock is released, so the registry is
			// left unchanged.
			throw new Exception("Failed to find a class derived from \"" + typeof(MessageBrokerProvider<T>).Name + "\" in the assembly \"" + assembly.Location + "\".");
		}

		public static void UnregisterProvider(string name)
		{
			lock (m_ProvidersLocker)
			{
				var provider = (from kv in m_Providers where kv.Key.Equals(name) select kv.Value).SingleOrDefault();
				if (provider == null) return;

				// The entry is removed before Dispose, so the name is already free for a new
				// registration when Dispose runs.
				m_Providers.Remove(name);
				provider.Dispose();
			}
		}

		public static MessageBrokerProvider<T> GetProvider(string name)
		{
			// Returns null rather than throwing for an unknown name, so Default stays null until
			// something registers under DefaultProviderName.
			lock (m_ProvidersLocker) return m_Providers.ContainsKey(name) ? m_Providers[name] : null;
		}

		private static Dictionary<string, object> ParseSettings(string settings) => (from Match m in m_SettingsParser.Matches(settings) select new {name = m.Groups["name"].Value, value = m.Groups["value"].Value}).ToDictionary(value => value.name, value => value.value as object);

		private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

		private static readonly Regex m_SettingsParser =
			new Regex(
				"(?s)\"(?<name>[^\"]+)\"\\s*:\\s*\"(?<value>[^\"]+)");

		private static readonly Dictionary<string, MessageBrokerProvider<T>> m_Providers = new Dictionary<string, MessageBrokerProvider<T>>();
		private static readonly object m_ProvidersLocker = new object();

		public const string DefaultProviderName = "Default";
	}
}

/*
 * Turns type names into Type objects by searching the loaded assemblies first and then assemblies
 * found on disk, storing each hit in a shared cache. Generic names are split by a regex into the
 * open type and its parameter names, and each parameter is resolved through GetType again, so
 * nested generics and the cache work the same way. GetTypes gathers every type carrying a given
 * attribute from assemblies that carry a given assembly attribute. Both public methods fill the
 * disk assembly list on first use and reuse it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace JalreZa
{
	public static class TypeFactory
	{
		#region Static Fields

		/// <summary>
		/// Only successful lookups are stored, so a name that resolves to nothing is searched again
		/// on every call; reads and writes lock on this dictionary.
		/// </summary>
		private static Dictionary<string, Type> _typeCache;
		/// <summary>
		/// For "System.Collections.Generic.Dictionary`2[System.String,System.Int32]" the Type group
		/// is "System.Collections.Generic.Dictionary`2" and Parameters captures "System.String" and
		/// "System.Int32".
		/// </summary>
		private static Regex _genericClass;
		/// <summary>
		/// Names of the assembly files in the base and relative search directories, read once;
		/// files added later are not seen.
		/// </summary>
		private static List<AssemblyName> _diskAssemblies;

		#endregion

		#region Constructors

		static TypeFactory()
		{
			_genericClass = new Regex("^(?<Type>.+?`\\d+)\\[(?:(?<Parameters>[^,]+),?)+]$", RegexOptions.Compiled);
			_typeCache = new Dictionary<string, Type>();
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Dynamically loads an assembly based on a type name.
		/// </summary>
		/// <remarks>
		/// Supports both normal and generic types.Format of generic type is {genericType}[{parameterType1},{parameterType2},...]
		/// ex:   System.Collections.Generic.List`1[System.String]
		/// </remarks>
		/// <param name="typeName">
		/// The AssemblyQualifiedName of the type
		/// to be created.
		/// </param>
		/// <returns>Returns Type if found, otherwise null</returns>
		public static Type GetType(string typeName)
		{
			if (string.IsNullOrEmpty(typeName))
				throw new ArgumentException("typeName is null or empty.", nameof(typeName));

			Type result         = null;
			bool typeFromCache;

			lock (_typeCache)
				typeFromCache = _typeCache.TryGetValue(typeName, out result);

			// On a miss the name is parsed once here, so the same parts serve both the loaded and
			// the disk search.
			if (!typeFromCache)
			{
				Match genericMatch              = _genericClass.Match(typeName);
				bool isGeneric                  = genericMatch.Success;
				string genericTypeName          = null;
				string[] genericParameterNames  = null;

				if(isGeneric)
				{
					genericTypeName             = genericMatch.Groups["Type"].Value;
					CaptureCollection captures  = genericMatch.Groups["Parameters"].Captures;
					genericParameterNames       = new string[captures.Count];

                    for (var i = 0; i < captures.Count; i++)
                        genericParameterNames[i] = captures[i].Value;
				}

				// The first assembly that yields a type wins; Assembly.GetType returns null when
				// the name is not in that assembly.
				Assembly[] loadedAssemblies     = AppDomain.CurrentDomain.GetAssemblies();

				foreach (Assembly assembly in loadedAssemblies)
				{
					result = isGeneric ? GetGenericType(assembly, genericTypeName, genericParameterNames) : assembly.GetType(typeName);

					if (result != null)
					{
						lock (_typeCache)
							_typeCache[typeName] = result;
						break;
					}
				}

				if (result == null)
				{
					// Disk assemblies are tried only after every loaded assembly has failed.
					if (_diskAssemblies == null)
						_diskAssemblies = GetDiskAssemblies();

					// Loaded assemblies are compared by FullName, so a disk file that is already
					// loaded is skipped and not loaded a second time.
					List<AssemblyName> processedAssemblies = new List<AssemblyName>(loadedAssemblies.Length);

					foreach (Assembly loadedAssembly in loadedAssemblies)
						processedAssemblies.Add(loadedAssembly.GetName());

					foreach (AssemblyName diskAssembly in _diskAssemblies)
					{
						bool loaded = false;

						foreach (AssemblyName processedAssembly in processedAssemblies)
						{
							if (Equals(processedAssembly, diskAssembly))
							{
								loaded = true;
								break;
							}
						}

						if (!loaded)
						{
							Assembly assembly   = Assembly.Load(diskAssembly);
							result              = isGeneric ? GetGenericType(assembly, genericTypeName, genericParameterNames) : assembly.GetType(typeName);

							if (result != null)
							{
								lock (_typeCache)
									_typeCache[typeName] = result;
								break;
							}
						}
					}
				}
			}

			// Null when neither a loaded nor a disk assembly yields the type.
			return result;
		}

		/// <summary>
		/// Loads Types from the current assemblies and other accessible assemblies.
		/// </summary>
		/// <param name="attributeType">Attribute a type must be decorated with to be returned.</param>
		/// <param name="assemblyAttributeType">Attribute an assembly must be decorated with to returned a valid type.</param>
		/// <returns>Array of types.</returns>
		public static Type[] GetTypes(Type attributeType, Type assemblyAttributeType)
		{
			if (attributeType == null)
				throw new ArgumentNullException(nameof(attributeType));

			if (assemblyAttributeType == null)
				throw new ArgumentNullException(nameof(assemblyAttributeType));

			if (_diskAssemblies == null)
				_diskAssemblies         = GetDiskAssemblies();

			Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

			AssemblyName[] processedAssemblies = loadedAssemblies
				.Select(i => i.GetName())
				.ToArray();

			// Deferred query: each disk assembly not yet loaded is loaded once the result is
			// enumerated, and one that raises FileNotFoundException is dropped.
			IEnumerable<Assembly> allAssemblies = _diskAssemblies
				.Where(i => !processedAssemblies.Any(p => Equals(p, i)))
				.Select(i =>
				{
					try
					{
						return Assembly.Load(i);
					}
					catch (FileNotFoundException)
					{ /* Skip missing assembly */ }
					return null;
				})
				.Where(i => i != null);

			// Union drops assemblies that appear twice; the true argument also accepts the
			// attribute when it is inherited from a base type.
			return loadedAssemblies.Union(allAssemblies)
				.Where(i =>
				{
					try
					{
						return Attribute.IsDefined(i, assemblyAttributeType);
					}
					catch (FileNotFoundException)
					{ /* Skip missing assembly */ }
					return false;
				})
				.SelectMany(i => i.GetTypes().Where(t => t.IsDefined(attributeType, true)))
				.ToArray();
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Reads assembly names from "*.dll" and "*.exe" files without loading them; a file that is
		/// not a .NET assembly raises BadImageFormatException and is left out.
		/// </summary>
		private static List<AssemblyName> GetDiskAssemblies()
		{
			List<AssemblyName> result               = new List<AssemblyName>();
			string[] searchPatterns = new[] { "*.dll", "*.exe" };

			foreach (string searchPattern in searchPatterns)
			{
				List<string> assembliesFileNames    = new List<string>();

				// For ASP.NET applications, we use the BaseDirectory
				// property when scanning for assemblies because the DLLs
				// will normally be in the "bin" folder housed beneath
				// the base directory.  The RelativeSearchPath is more
				// suited to client-side apps.
				if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.BaseDirectory))
					assembliesFileNames.AddRange(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, searchPattern));

				if (!string.IsNullOrEmpty(AppDomain.CurrentDomain.RelativeSearchPath))
					assembliesFileNames.AddRange(Directory.GetFiles(AppDomain.CurrentDomain.RelativeSearchPath, searchPattern));

				foreach (string assembliesFileName in assembliesFileNames)
				{
					try
					{
						result.Add(AssemblyName.GetAssemblyName(assembliesFileName));
					}
					catch (BadImageFormatException)
					{ /* Skip problematic file */ }
				}
			}

			return result;
		}

		/// <summary>
		/// For "System.Collections.Generic.List`1[System.String]" the open type
		/// "System.Collections.Generic.List`1" is looked up in this assembly, and "System.String"
		/// is then resolved across all assemblies through GetType.
		/// </summary>
		private static Type GetGenericType(Assembly assembly, string genericTypeName, string[] genericParameterTypeNames)
		{
			Type genericType = assembly.GetType(genericTypeName);

			if (genericType == null)
				return null;

			Type[] genericParameterTypes    = new Type[genericParameterTypeNames.Length];

			for (int i = 0; i < genericParameterTypeNames.Length; i++)
			{
				Type genericParameterType   = GetType(genericParameterTypeNames[i]);

				// One parameter that cannot be resolved makes the whole generic lookup fail.
				if (genericParameterType == null)
					return null;

				genericParameterTypes[i]    = genericParameterType;
			}

			Type result                     = null;

			// MakeGenericType throws when the argument count or constraints do not fit; that case
			// also gives null.
			try
			{
				result = genericType.MakeGenericType(genericParameterTypes);
			}
			catch
			{ /* Nothing to do */ }

			return result;
		}

		/// <summary>
		/// FullName holds name, version, culture and public key token, so two versions of one
		/// assembly count as different.
		/// </summary>
		private static bool Equals(AssemblyName assemblyName1, AssemblyName assemblyName2)
		{
			return string.Equals(assemblyName1.FullName, assemblyName2.FullName);
		}

		#endregion
	}
}

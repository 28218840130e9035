/*
 * Stand-in for the host authoring tool's connection to its own server (Elravo.Server.Client) and
 * for the outside Perforce API library's exception type (P4API.Exceptions). Server properties are
 * read from environment variables: property "P4.DepotPrefix" from ELRAVO_SERVER_P4_DEPOTPREFIX,
 * and it counts as forced when ELRAVO_SERVER_P4_DEPOTPREFIX_FORCED is "true".
 */
using System;

namespace Elravo.Server.Client
{
	public class AwsConnector
	{
		public static AwsConnector Instance { get; } = new AwsConnector();

		static string VariableName(string aProperty)
		{
			return "ELRAVO_SERVER_" + aProperty.Replace('.', '_').ToUpperInvariant();
		}

		public string GetServerProperty(string aProperty, string aDefault = null)
		{
			string lValue = Environment.GetEnvironmentVariable(VariableName(aProperty));
			return string.IsNullOrEmpty(lValue) ? aDefault : lValue;
		}

		public bool IsServerPropertyForced(string aProperty)
		{
			return string.Equals(Environment.GetEnvironmentVariable(VariableName(aProperty) + "_FORCED"), "true", StringComparison.OrdinalIgnoreCase);
		}
	}
}

namespace P4API.Exceptions
{
	public class P4APIExceptions : Exception
	{
		public P4APIExceptions(string aMessage) : base(aMessage) { }
	}
}

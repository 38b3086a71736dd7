/*
 * Produces a random token as a 32-character hexadecimal GUID string without hyphens.
 */
using System;

namespace Oblatix.ManicTime.Server.Security
{
	public class TokenGenerator
	{
		public string Generate() => Guid.NewGuid().ToString("N");
	}
}

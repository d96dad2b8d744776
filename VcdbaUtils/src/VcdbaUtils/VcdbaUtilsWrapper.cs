/*
 * Serializable class with no members besides an empty constructor.
 */
using System;

namespace VcdbaUtils
{
	[Serializable]
	public class VcdbaUtilsWrapper
	{
		public VcdbaUtilsWrapper()
		{
		}
	}
}

using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galvira.Util
{
	/// <summary>
	/// default(JsonType) is Null; the trailing comments give the matching JSON kind.
	/// </summary>
	public enum JsonType
	{
		Null,
		Object,		// jsonObject
		Array,		// jsonArray
		String,		// jsonText
		Number,		// jsonDouble
		Boolean		// jsonBool
	}
}

/*
 * JSON model for an IP geolocation response, read and written with Newtonsoft.Json.
 * Location.FromJson and the ToJson extension share Converter.Settings, which ignores metadata
 * properties and keeps date-like strings as text. Every property is nullable or a reference type,
 * so fields absent from the JSON stay null. The calling_code value goes through
 * ParseStringConverter, which reads it as a string and parses it into a long.
 */
using System;


using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System.Globalization;

namespace PDFDRM
{
	public class Location
	{
		/// <summary>
		/// NullValueHandling.Ignore skips null values when writing and leaves the property
		/// unassigned when the JSON value is null on read.
		/// </summary>
		[JsonProperty("ip", NullValueHandling = NullValueHandling.Ignore)]
		public string Ip { get; set; }

		[JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
		public string Type { get; set; }

		[JsonProperty("continent_code", NullValueHandling = NullValueHandling.Ignore)]
		public string ContinentCode { get; set; }

		[JsonProperty("continent_name", NullValueHandling = NullValueHandling.Ignore)]
		public string ContinentName { get; set; }

		[JsonProperty("country_code", NullValueHandling = NullValueHandling.Ignore)]
		public string CountryCode { get; set; }

		[JsonProperty("country_name", NullValueHandling = NullValueHandling.Ignore)]
		public string CountryName { get; set; }

		[JsonProperty("region_code", NullValueHandling = NullValueHandling.Ignore)]
		public string RegionCode { get; set; }

		[JsonProperty("region_name", NullValueHandling = NullValueHandling.Ignore)]
		public string RegionName { get; set; }

		[JsonProperty("city", NullValueHandling = NullValueHandling.Ignore)]
		public string City { get; set; }

		[JsonProperty("zip", NullValueHandling = NullValueHandling.Ignore)]
		public string Zip { get; set; }

		/// <summary>
		/// Nullable, so a response without coordinates gives null here; GetDeviceLocation's
		/// fallback checks both values before using them.
		/// </summary>
		[JsonProperty("latitude", NullValueHandling = NullValueHandling.Ignore)]
		public double? Latitude { get; set; }

		[JsonProperty("longitude", NullValueHandling = NullValueHandling.Ignore)]
		public double? Longitude { get; set; }

		[JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
		public LocationClass LocationLocation { get; set; }

		/// <summary>
		/// A malformed response makes DeserializeObject throw, and GetCountryFromIp catches that
		/// exception.
		/// </summary>
		public static Location FromJson(string json) => JsonConvert.DeserializeObject<Location>(json, Converter.Settings);
	}

	public class LocationClass
	{
		[JsonProperty("geoname_id", NullValueHandling = NullValueHandling.Ignore)]
		public long? GeonameId { get; set; }

		[JsonProperty("capital", NullValueHandling = NullValueHandling.Ignore)]
		public string Capital { get; set; }

		[JsonProperty("languages", NullValueHandling = NullValueHandling.Ignore)]
		public Language[] Languages { get; set; }

		[JsonProperty("country_flag", NullValueHandling = NullValueHandling.Ignore)]
		public Uri CountryFlag { get; set; }

		[JsonProperty("country_flag_emoji", NullValueHandling = NullValueHandling.Ignore)]
		public string CountryFlagEmoji { get; set; }

		[JsonProperty("country_flag_emoji_unicode", NullValueHandling = NullValueHandling.Ignore)]
		public string CountryFlagEmojiUnicode { get; set; }

		/// <summary>
		/// Read as a JSON string and parsed, so "44" becomes 44L.
		/// </summary>
		[JsonProperty("calling_code", NullValueHandling = NullValueHandling.Ignore)]
		[JsonConverter(typeof(ParseStringConverter))]
		public long? CallingCode { get; set; }

		[JsonProperty("is_eu", NullValueHandling = NullValueHandling.Ignore)]
		public bool? IsEu { get; set; }
	}

	public class Language
	{
		[JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
		public string Code { get; set; }

		[JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
		public string Name { get; set; }

		[JsonProperty("native", NullValueHandling = NullValueHandling.Ignore)]
		public string Native { get; set; }
	}

	public static class Serialize
	{
		public static string ToJson(this Location self) => JsonConvert.SerializeObject(self, Converter.Settings);
	}

	internal static class Converter
	{
		/// <summary>
		/// DateParseHandling.None keeps date-looking strings as plain text. The
		/// IsoDateTimeConverter applies only to DateTime members, and none of the types here has
		/// one.
		/// </summary>
		public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
			DateParseHandling = DateParseHandling.None,

			Converters =
			{
				new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
			}
		};
	}

	internal class ParseStringConverter : JsonConverter
	{
		/// <summary>
		/// Handles long and long?; in this code it is attached only through the attribute on
		/// CallingCode.
		/// </summary>
		public override bool CanConvert(Type t) => t == typeof(long) || t == typeof(long?);

		public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null) return null;
			// The token is read as a string first; TryParse turns "44" into 44L.
			var value = serializer.Deserialize<string>(reader);
			if (long.TryParse(value, out long l))
			{
				return l;
			}
			// If parsing fails, the raw string is returned instead of a long.
			return value;
		}

		public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
		{
			if (untypedValue == null)
			{
				serializer.Serialize(writer, null);
				return;
			}
			// Writes the value back as a JSON string, so 44L becomes "44", matching how it is
			// read.
			var value = (long)untypedValue;
			serializer.Serialize(writer, value.ToString());
			return;
		}

		public static readonly ParseStringConverter Singleton = new ParseStringConverter();
	}
}

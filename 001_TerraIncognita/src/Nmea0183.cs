/*
 * Parses NMEA 0183 GPS sentences one line at a time and merges their values into a single stored
 * `stData` record. `Checksum` verifies a line on its own; `ParseLine` does not call it.
 * `ParseLine` splits a line into fields, and GGA and RMC sentences update the record through
 * `SetTimeLatLon` and `ParseLatLon`. `ParseLine` also sets `dataChanged` when a stored value
 * differs from the one before. `GetData` returns a copy of the record, because `stData` is a
 * struct, and `ParseDateTime` turns that copy's time and date strings into a UTC `DateTime`.
 */
using System;
using System.Globalization;

namespace TerraIncognita {
	public class Nmea0183 {

		/// <summary>
		/// Latitude and longitude are signed decimal degrees, with south and west negative; `time`
		/// is kept as received (hhmmss plus fraction), `date` as ddmmyy, and `groundSpeed` is in
		/// km/h.
		/// </summary>
		public struct stData {
			public string date;
			public string time;
			public double latitude;
			public double longitude;
			public float altitude;
			public float groundSpeed;
			public float trackAngle;
			public float horizontalPrecision;
			public int numOfSatellites;
		};
		/// <summary>
		/// Accumulates across calls: each sentence overwrites just the fields it carries, so the
		/// record mixes the latest GGA and RMC values.
		/// </summary>
		private stData lastData = new stData();
		/// <summary>
		/// Cleared at the start of every `ParseLine`, so it describes the most recent line only.
		/// </summary>
		public bool dataChanged;


		public stData GetData() {
			return this.lastData;
		}


		/// <summary>
		/// Returns true when the line parsed without an exception and false otherwise; `validFix`
		/// is false for GGA fix quality 0, an RMC status other than A, or any failure.
		/// </summary>
		public bool ParseLine(string line, out bool validFix) {
			// $GPGSA,a,x,xx,xx,...xx,x.x,x.x,x.x*hh<CR><LF>
			// $GPGSV,n,n,nn,nn,nn,nn,nnn,...,nn,nn,nn,nn*hh<CR><LF>
			// $GPRMC,064951.000,A,2307.1256,N,12016.4438,E,12.95,261.28,130694,004.2,W*70<CR><LF>
			// $GPGGA,064951.000,2307.1256,N,12016.4438,E,1,05,1.68,61.7,M,55.2,M,0.0,*4e<CR><LF>

			try {
				validFix = true;
				dataChanged = false;

				// For "$GPRMC,..." the sentence id becomes "RMC"; a line without '*' makes
				// `Substring` throw, which the catch turns into false.
				int start = line.IndexOf("$GP") + 3;
				int commaIndex = line.IndexOf(',');
				int starIndex = line.IndexOf('*');

				string sentence = line.Substring(start, commaIndex - start);
				// Fields exclude the id and the checksum, so `elements[0]` is the first field
				// after the id, for example the time in GGA and RMC.
				string[] elements = line.Substring(commaIndex + 1, starIndex - commaIndex - 1).Split(',');
				switch(sentence) {
				case "GGA": { // [GPS]
						int nFixQuality = int.Parse(elements[5]);
						// Position and time are still stored for a no-fix line, but empty
						// coordinate fields make `ParseLatLon` throw, giving false.
						if(nFixQuality == 0) {
							SetTimeLatLon(elements[0], elements[1] + elements[2], elements[3] + elements[4]);
							validFix = false;
							break;
						}

						// Any other fix quality throws, so `ParseLine` reports failure.
						if(nFixQuality != 1 && nFixQuality != 2 && nFixQuality != 6) {
							throw new DataMisalignedException(line);
						}
						SetTimeLatLon(elements[0], elements[1] + elements[2], elements[3] + elements[4]);
						int numOfSatellites = int.Parse(elements[6]);
						float horizontalPrecision = float.Parse(elements[7], CultureInfo.InvariantCulture);
						float altitude = float.Parse(elements[8], CultureInfo.InvariantCulture);
						string geoidalSeparation = elements[10] + elements[11];
						string dgpsAge = elements[12];
						string dgpsStation = elements[13];

						// Only a change in altitude flags `dataChanged` here; precision and
						// satellite count are stored silently.
						dataChanged |= lastData.altitude != altitude;
						lastData.altitude = altitude;
						lastData.horizontalPrecision = horizontalPrecision;
						lastData.numOfSatellites = numOfSatellites;
					}
					break;

				case "RMC": { // [GPS]  Recommended Minimum Specific GPS/Transit Data
						// Time and position are stored before the status is checked, so a "V"
						// sentence still updates them.
						SetTimeLatLon(elements[0], elements[2] + elements[3], elements[4] + elements[5]);
						string status = elements[1]; // A/V
						switch(status) {
						case "A":
							// Knots to km/h: 12.95 × 1.852 ≈ 23.98.
							float groundSpeed = float.Parse(elements[6], CultureInfo.InvariantCulture) * 1.852f; // km/h
							// The leading "0" lets an empty track field parse as 0; "261.28"
							// becomes "0261.28", still 261.28.
							float trackAngle = float.Parse("0" + elements[7], CultureInfo.InvariantCulture);
							string date = elements[8];
							string magneticVariation = elements[9] + elements[10];

							dataChanged |= lastData.groundSpeed != groundSpeed;
							dataChanged |= lastData.trackAngle != trackAngle;
							dataChanged |= lastData.date != date;
							lastData.groundSpeed = groundSpeed;
							lastData.trackAngle = trackAngle;
							lastData.date = date;
							break;
						default:
							validFix = false;
							break;
						}
					}
					break;

				case "GSA": { // [GPS]  GPS DOP and Active Satellites
						string sMode = elements[0] + elements[1];
						// Appending "0" lets an empty field parse as 0 and leaves a decimal like
						// "1.68" unchanged in value.
						float fPDOP = float.Parse(elements[14] + "0", CultureInfo.InvariantCulture);
						float fHDOP = float.Parse(elements[15] + "0", CultureInfo.InvariantCulture);
						float fVDOP = float.Parse(elements[16] + "0", CultureInfo.InvariantCulture);
					}
					break;

				case "GSV": { // [GPS]  GPS Satellites in View
						int numberOfMessages = int.Parse(elements[0]);
						int msgNumber = int.Parse(elements[1]);
						int totalSatellites = int.Parse(elements[2]);
						// After the three header fields, each satellite takes four fields: number,
						// elevation, azimuth, SNR.
						for(var j = 3; j < elements.Length; j += 4) {
							int satNumber = int.Parse(elements[j]);
							int elevation = int.Parse(elements[j + 1]);
							int azimuth = int.Parse(elements[j + 2]);
							int snr = int.Parse(elements[j + 3] + "0");
						}
					}
					break;

				}


				return true;
			} catch(Exception) {
				validFix = false;
			}
			return false;
		}


		/// <summary>
		/// XORs every character after '$' up to '*' and compares the result with the hex after '*';
		/// for "$AB*03", 0x41 ^ 0x42 = 0x03, which matches.
		/// </summary>
		public bool Checksum(string line) {
			// $PHAK10,29,9999,3,OBIDOS....+273.16,20,0,0,1*24

			int start = line.IndexOf('$');
			int star = line.IndexOf('*');
			if(start == -1 || star == -1) return false;
			if(star - start > 80) return false;
			if(line.Length - star < 2) return false;
			int chksum = 0;
			for(var i = start + 1; i < star; ++i) {
				chksum ^= line[i];
			}
			try {
				// `HexNumber` allows trailing whitespace, so a trailing CR/LF still parses.
				int hex = int.Parse(line.Substring(star + 1), NumberStyles.HexNumber);
				return (chksum == hex);
			} catch {
				return false;
			}
		}


		/// <summary>
		/// Compares against the stored values before overwriting them, so `dataChanged` reflects a
		/// difference from the previous record.
		/// </summary>
		private void SetTimeLatLon(string time, string latitude, string longitude) {
			var newLatitude = ParseLatLon(latitude);
			var newLongitude = ParseLatLon(longitude);

			dataChanged |= lastData.time != time;
			dataChanged |= lastData.latitude != newLatitude;
			dataChanged |= lastData.longitude != newLongitude;
			lastData.time = time;
			lastData.latitude = newLatitude;
			lastData.longitude = newLongitude;
		}


		/// <summary>
		/// "2307.1256N" gives 23 + 7.1256/60 ≈ 23.1188; "12016.4438E" uses three degree digits and
		/// gives ≈ 120.2741; W and S are negated.
		/// </summary>
		private double ParseLatLon(string value) {
			// 1234.5678W
			bool latitude = value.EndsWith("N") || value.EndsWith("S");
			int p = latitude ? 2 : 3;
			double deg = double.Parse(value.Substring(0, p), CultureInfo.InvariantCulture);
			double min = double.Parse(value.Substring(p, value.Length - p - 1), CultureInfo.InvariantCulture);
			deg += min / 60f;
			if(value.EndsWith("W") || value.EndsWith("S")) {
				deg = -deg;
			}
			return deg;
		}


		/// <summary>
		/// Reads hhmmss from `time` and ddmmyy from `date`, with the year taken as 2000 + yy;
		/// "064951.000" and "130694" give 2094-06-13 06:49:51 UTC.
		/// </summary>
		public DateTime ParseDateTime(stData fixData) {
			try {
				var hour = fixData.time.Substring(0, 2);
				var min = fixData.time.Substring(2, 2);
				var sec = fixData.time.Substring(4, 2);
				// Without a date, the result is that time on 0001-01-01.
				if(String.IsNullOrEmpty(fixData.date)) {
					return new DateTime(1, 1, 1, int.Parse(hour), int.Parse(min), int.Parse(sec), DateTimeKind.Utc);
				}

				var day = fixData.date.Substring(0, 2);
				var month = fixData.date.Substring(2, 2);
				var year = fixData.date.Substring(4, 2);
				return new DateTime(2000 + int.Parse(year), int.Parse(month), int.Parse(day), int.Parse(hour), int.Parse(min), int.Parse(sec), DateTimeKind.Utc);
			} catch {
				// Any failure, including a null time, yields the default `DateTime`.
				return new DateTime();
			}
		}


	}
}

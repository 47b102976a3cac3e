/*
 * Finds the device's latitude and longitude from the platform location watcher, and falls back to
 * an IP-based lookup if the watcher gives no fix within 20 seconds. GetDeviceLocation starts the
 * watcher and blocks on a manual-reset handle. The StatusChanged handler fills LocationInfo,
 * Success and Error, then signals the handle. After GetDeviceLocation returns, callers read the
 * public fields; whenever Success is false, Error has been set on one of the paths.
 */
using System;
using System.Device.Location;
using System.Threading;

namespace PDFDRM
{
	class GeoLocationService
	{
		
		GeoCoordinateWatcher _watcher;
		public bool LocationQueryCompleted = false;
		public bool Success = false;
		public LocationInfoStruct LocationInfo;
		public  Exception Error;
		/// <summary>
		/// Created unsignalled and set by the status handler on Ready or Disabled, so
		/// GetDeviceLocation can stop waiting before the timeout.
		/// </summary>
		EventWaitHandle _waiter;

		public GeoLocationService()
		{
			_waiter = new EventWaitHandle(false, EventResetMode.ManualReset);
			_watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High);
			_watcher.StatusChanged += Watcher_StatusChanged;
			_watcher.PositionChanged += GeoPositionChanged;
		}

		public void GetDeviceLocation()
		{
			_watcher.Start(); 
			// Waits at most 20000 ms; if neither Ready nor Disabled arrives, the wait times out
			// with Success still false, which leads to the IP fallback.
			_waiter.WaitOne(20000);
			if (!Success)
			{
				// After a timeout the watcher is still running, so it is stopped before the
				// fallback.
				_watcher.Stop();
				var locationResult = GetCountryFromIp();
				if (locationResult.Item1)
				{
					// Coordinates in the lookup result are nullable, and the fallback succeeds
					// only when both are present. An Error already recorded, such as the
					// disabled-service message, is kept.
					if (locationResult.Item2.Latitude != null &&locationResult.Item2.Longitude != null)
					{
						this.LocationInfo = new LocationInfoStruct(){
							Latitude = locationResult.Item2.Latitude.GetValueOrDefault(),
							Longitude = locationResult.Item2.Longitude.GetValueOrDefault()};
						this.Success = true;

					}else if (this.Error == null)
					{
						this.Error = new Exception("Could not retrieve device location");
					}
					
				}
				else if (this.Error == null)
				{
					this.Error = new Exception("Could not retrieve device location");
				}
			}
		}

		
		/// <summary>
		/// Only Disabled and Ready end the wait; Initializing and NoData leave it running until the
		/// timeout.
		/// </summary>
		void Watcher_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e)
		{
			switch (e.Status)
			{
				// Disabled ends the wait with an error. Success is false, so GetDeviceLocation
				// still tries the IP fallback afterward.
				case GeoPositionStatus.Disabled:
					this.LocationQueryCompleted = true;
					this.Success = false;
					this.LocationInfo = new LocationInfoStruct();
					this.Error=new Exception("Location services have been disabled. Please contact your administrator");
					// The Location Service is disabled or unsupported.
					_watcher.Stop();
					_waiter.Set();
					break;
				case GeoPositionStatus.Initializing:
					// The Location Service is initializing.
					break;
				case GeoPositionStatus.NoData:
					// The Location Service is working, but it cannot get location data.
					break;
				case GeoPositionStatus.Ready:
					// The Location Service is working and is receiving location data.
					this.LocationQueryCompleted = true;
					this.Success = true;
					// Takes the watcher's current position at the moment it reports Ready.
					this.LocationInfo = new LocationInfoStruct()
					{
						Latitude = _watcher.Position.Location.Latitude,
						Longitude = _watcher.Position.Location.Longitude
					};

					_watcher.Stop();
					_waiter.Set();
					break;
			}
		}

		Tuple<bool, Location> GetCountryFromIp()
		{
			try
			{
				var ip = PayLoadController.MakeGetAPICall(PDFDRM.Properties.Settings.Default.IpEchoUrl, "", new System.Collections.Generic.KeyValuePair<string, string>());
				// MakeGetAPICall returns null on failure; Trim then throws, and the catch records
				// that exception as Error.
				ip = ip.Trim();

				var token = "YOUR_IPSTACK_ACCESS_KEY";
				var BaseUrl = PDFDRM.Properties.Settings.Default.IpGeolocationUrl;
				var parameterizedEndpoint = $"{ip}?access_key=" + token;

				var locationData = PayLoadController.MakeGetAPICall(BaseUrl, parameterizedEndpoint, new System.Collections.Generic.KeyValuePair<string, string>());

				var result = Location.FromJson(locationData);

				// A missing country or city is replaced with "Unknown", so these fields are never
				// null in the returned result.
				if (result.CountryName == null)
				{
					result.CountryName = "Unknown";
				}
				if (result.City == null)
				{
					result.City = "Unknown";
				}

				return new Tuple<bool, Location>(true, result);
			}
			catch (Exception ex)
			{
				// The stored exception becomes the denial reason in IsLocationAllowed.
				this.Error = ex;
				return new Tuple<bool, Location>(false, null);
			}
		}

		
		static void GeoPositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
		{
			
		}

		public struct LocationInfoStruct
		{
			public double Latitude { get; set; }
			public double Longitude { get; set; }
		}

	}
	
}

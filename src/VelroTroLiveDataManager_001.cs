/*
 * Collects live engine-controller and dyno readings into a shared list of named streams, converts
 * raw packet fields to display values, keeps a running minimum and maximum for each stream, and
 * buffers CSV rows for disk. Initialise runs once to build the engine streams, and AddDynoStreams
 * can append the dyno streams after them. Each ECU packet or dyno JSON packet trims the stream
 * histories, adds one timestamped item to each stream it feeds, and then usually calls
 * CreateLogString to snapshot every stream's latest value into logData. SaveLogData is called
 * separately to flush that buffer to a dated CSV file. All state is static, and the order of
 * dataStreams sets both the CSV column order and which dyno values a derived dyno value can read
 * from the current packet.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJSON;
using System;
using System.IO;

public static class VelroTroLiveDataManager_001 {

	/// <summary>
	/// Every lookup below scans this list from the start and returns the first stream whose id or
	/// name matches. Its order is the CSV column order and the order in which both packet handlers
	/// fill the streams.
	/// </summary>
	public static List <VelroTroLiveDataStream_001> dataStreams = new List <VelroTroLiveDataStream_001>();
	/// <summary>
	/// Counts ECU packets only. Because it is a ushort, it wraps from 65535 back to 0 in the
	/// default unchecked context.
	/// </summary>
	public static ushort liveDataPacketCount = 0;
	
	/// <summary>
	/// Set at the end of Initialise so that a repeat call returns before adding the engine streams
	/// a second time.
	/// </summary>
	public static bool mIsInitialised = false;
	public static bool liveDataStarted = false;
	
	/// <summary>
	/// Stays empty until the first SaveLogData call picks a file name. After that, every flush in
	/// this run appends to the same file.
	/// </summary>
	static string logPath = string.Empty;
	/// <summary>
	/// Pending CSV rows built by CreateLogString. SaveLogData removes a row only after writing it,
	/// so a row that fails to write stays at the front.
	/// </summary>
	public static List <string> logData = new List <string> ();
		
	/// <summary>
	/// Zero means logging has not started. The first ECU or dyno packet sets it from the wall
	/// clock, and each log row reports the seconds elapsed since then.
	/// </summary>
	public static long logStartTicks = 0;
	
	/// <summary>
	/// History cap per stream. Each packet removes at most one item before adding one, so a stream
	/// peaks at 5001 items: 5001 is trimmed to 5000, then grows back to 5001.
	/// </summary>
	static int maxStreamItems = 5000;
	
	/// <summary>
	/// Once set, it stays set for the run: CreateLogString stops building rows and SaveLogData
	/// discards whatever is buffered.
	/// </summary>
	static bool loggingToDiskFailed = false;
		
	/// <summary>
	/// Builds the engine streams in a fixed order. That order becomes the first CSV columns and
	/// comes ahead of any dyno streams.
	/// </summary>
	public static void Initialise() {
	
		// Guards against duplicate streams. A duplicate would add an extra CSV column and would
		// never be found by the first-match lookups.
		if( mIsInitialised ) {
			return;
		}
	
		// Each stream takes a display name, a unit string (empty when unitless), its type id and
		// two range numbers.
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Battery Voltage"  , "V"        , LiveDataTypes.BatteryVoltage              , 0    , 20    ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Air Temperature"  , "°C"       , LiveDataTypes.AirTemperature              , -40  , 120   ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Throttle Position", "°"        , LiveDataTypes.ThrottlePosition            , 0    , 100   ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Manifold Pressure", "mBar"     , LiveDataTypes.ManifoldPressure            , 0    , 3000  ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("MAP Rate of Change", "mBar/s"  , LiveDataTypes.MapRateOfChange             , -10000  , 10000  ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Coolant Temperature", "°C"     , LiveDataTypes.CoolantTemperature          , -40  , 120   ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Air Fuel Ratio"     , ":1"     , LiveDataTypes.AirFuelRatio                , 0    , 26    ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Lambda"             , string.Empty, LiveDataTypes.Lambda                       , 0    , 2   ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("External Thermocouple", "°C"      , LiveDataTypes.ExternalThermocouple        ,0     , 1000  ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("External ADC"        , string.Empty ,LiveDataTypes.ExternalADC                 ,0    , 65535  ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Knock Count"        , string.Empty, LiveDataTypes.KnockCount                   , 0    , 65535 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Engine Speed"       , "RPM"     , LiveDataTypes.EngineSpeed                   , 0    , 10000 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Engine Acceleration", "RPM/s"   , LiveDataTypes.EngineAcceleration            , -10000 , 10000 ) );	
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Injector Dead Time" ,"ms"        , LiveDataTypes.InjectorDeadTime            , 0    , 5    ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Fuel Coolant Temperature Compensation" , "%", LiveDataTypes.FuelCoolantTempCompensation ,100, 255 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Fuel Air Temperature Compensation"     , "%", LiveDataTypes.FuelAirTempCompensation     ,80, 200 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Fuel Transient Enrichment"    , "ms", LiveDataTypes.TransientFuelEnrichment    ,0, 16 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Base Fuel Time"    , "ms"    , LiveDataTypes.BaseFuelTime              ,0, 40 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Compensated Fuel Time" , "ms", LiveDataTypes.CompensatedFuelTime       ,0, 200 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Fuel Closed Loop Adj"  , "%" , LiveDataTypes.ClosedLoopFuelCorrection  ,50, 150) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Injector Duty"    , "%"  , LiveDataTypes.InjectorDuty                  ,0, 100 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Injector Pulse Length"    , "ms"  , LiveDataTypes.InjectorPulseLength                  ,0, 200 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Coil Dwell Time"    , "ms"   , LiveDataTypes.CoilDwellTime               ,0, 10 ) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Ign Coolant Temperature Advance"    , "°"   , LiveDataTypes.IgnitionCoolantTempAdvance   ,-15, 15) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Ign Air Temperature Advance"        , "°"   , LiveDataTypes.IgnitionAirTempAdvance       ,-15, 15) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Base Ign Advance"  , "°"   , LiveDataTypes.BaseIgnitionAdvance        ,-6, 45) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Compensated Ign Advance"  , "°"   , LiveDataTypes.CompensatedIgnitionAdvance  ,-6, 45) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Boost Solenoid Duty"    , "%"   , LiveDataTypes.BoostDuty                    ,0, 100) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Position Errors"    , string.Empty   , LiveDataTypes.PositionErrors      ,0, 65535) );	
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Startup Enrichment"    , "%"   , LiveDataTypes.StartupEnrichment      ,100, 3000) );	
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Engine Rotations"       , string.Empty   , LiveDataTypes.EngineRotations     ,0, 65535) );	
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Idle PWM Valve Duty"    , "%"   , LiveDataTypes.PWMValveDuty                 ,0, 100) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Raw Air Temp Sensor"   , "Ω"   , LiveDataTypes.ADCAirTempSensor             ,0, 100000) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Raw Coolant Temp Sensor"   , "Ω"   , LiveDataTypes.ADCCoolantSensor          ,0, 100000) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Raw Battery Voltage"   , "V"   , LiveDataTypes.ADCBatteryVoltage             ,0, 5) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Raw MAP Sensor"   , "V"   , LiveDataTypes.ADCMAPSensor                      ,0, 5) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Raw AFR Input"   , string.Empty   , LiveDataTypes.ADCAFR                    ,0, 5) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Raw EGT Sensor"   , string.Empty   , LiveDataTypes.ADCEGT                    ,0, 5) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Raw External ADC"   , string.Empty   , LiveDataTypes.ADCExternal            ,0, 5) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Raw TPS"   , string.Empty   , LiveDataTypes.ADCTPS                          ,0, 5) );		
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Fuel Usage"   , "ms/s"   , LiveDataTypes.FuelEconomy                          ,0, 6000) );		
		// Error Flags and Serial Errors use float.MaxValue as their upper number, so these two
		// streams get no practical ceiling.
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Error Flags"   , string.Empty   , LiveDataTypes.ErrorFlags                , 0, float.MaxValue ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Serial Errors"   , string.Empty   , LiveDataTypes.SerialErrors                , 0, float.MaxValue ) );
	
		mIsInitialised = true;
		
	}
	
	/// <summary>
	/// Appends the dyno streams after the engine streams. There is no guard, so a second call adds
	/// duplicates that the first-match lookups never reach. The order matters: the speed ratio,
	/// flywheel torque, power and averages read streams placed earlier in this list, so they see
	/// values from the current packet.
	/// </summary>
	public static void AddDynoStreams() {
	
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Speed"  , "RPM"     , LiveDataTypes.DynoRollerSpeed              , 0 , 5000    ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Accel"  , "Rad/s^2" , LiveDataTypes.DynoAccel                   , -1000 , 1000    ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Load"   , "Kg"      , LiveDataTypes.DynoRollerLoad               , 0 , 500     ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Demand"   , "RPM"   , LiveDataTypes.DynoRollerDemand             , 0 , 5000    ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Current"  , "Amps"  , LiveDataTypes.DynoBrakeCurrent             , 0 , 50      ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno/Engine Speed Ratio"  , string.Empty  , LiveDataTypes.DynoRollerEngineSpeedRatio, 0 , 50) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Static Torque"  , "ft lb"  , LiveDataTypes.DynoRollerTorque       , 0 , 1000    ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Static Torque Averaged"  , "ft lb" , LiveDataTypes.DynoRollerTorqueAveraged, 0 , 1000   ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Accel Torque" , "ft lb"  , LiveDataTypes.DynoRollerAccelTorque      , 0 , 1000    ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Flywheel Torque"   , "ft lb"  , LiveDataTypes.FlywheelTorque             , 0 , 1000     ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Roller Power"  , "Hp"  , LiveDataTypes.DynoRollerPower              , 0 , 1000    ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Roller Power Averaged" , "Hp" ,LiveDataTypes.DynoRollerPowerAveraged     , 0 , 1000 ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Control Input" , "A"     , LiveDataTypes.DynoControlInput             , 0 , 10      ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Control Output", "V"     , LiveDataTypes.DynoControlOutput            , 0 , 5       ) );
		dataStreams.Add( new VelroTroLiveDataStream_001 ("Dyno Time Stamp"    , "s"     , LiveDataTypes.DynoTime                     , 0 , 5000000 ) );		
		
												
	}
		
	/// <summary>
	/// Turns one decoded ECU packet into one new item for each engine stream, then appends a CSV
	/// row. Dyno streams get no new item here, but their min and max are still checked.
	/// </summary>
	public static void ProcessNewLiveDataPacket( USARTLiveDataPacket_001 liveDataPacket ) {
				
		// The first packet of either kind fixes the log's zero time. Later packets leave it alone.
		if( logStartTicks == 0 ) {
			logStartTicks = System.DateTime.Now.Ticks;
		}
			
		// Just increment the packet count
		liveDataPacketCount++;
				
		// What time is it?
		float t = Time.time;
		
		// Calculate injector pulse length = fuel time + dead time * injectorCount
		float deadTime = VelroTroRawValueConverter_001.InjectorDeadTimeRawToHuman( liveDataPacket.injectorDeadTime );
		// These three converted values feed the pulse-length cap and the injector duty and
		// pulse-length streams below. They are converted once here instead of once per case.
		float calFuelTime = VelroTroRawValueConverter_001.FuelTimeRawToHuman( liveDataPacket.cylinderRequiredFuel );
		float rpm = VelroTroRawValueConverter_001.EngineSpeedRawToHuman( liveDataPacket.engineSpeed );
		
		// Check if calculated fuel time + dead time is over 2000/(rpm/60)
		float deadTimeMax = 2000f / ( rpm / 60f );
		// Fallback injector count, used when the config value cannot be read.
		float injectorCount = 2f;		
		
		// The ECU option at index 28 supplies the injector count. Any exception here, such as a
		// missing config or a short options array, is swallowed and the count stays at 2.
		try {
			injectorCount = VelrotroConfigDataHandler.activeConfigData.ECUOptions[28];
		} catch( System.Exception ) {
		}		
		
		// For example, a fuel time of 8, a dead time of 1 and 2 injectors give 8 + 1*2 = 10. At
		// 6000 RPM the cap is 20, so the value stays 10. At 9000 RPM the cap is about 13.3.
		float injectorPulseLength = calFuelTime + deadTime * injectorCount;
		
		if( injectorPulseLength > deadTimeMax ) {
			injectorPulseLength = deadTimeMax;
		}
		
		// Trims all streams before any are appended. The oldest item goes first, keeping each
		// history at or near maxStreamItems.
		foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
			if( stream.streamItems.Count > maxStreamItems ) {
				stream.streamItems.RemoveAt(0);
			}
		}
		
		// Loop through raw numbers array and add them to their streams
		foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
		
			// What does this stream need that's in the raw data stream?
			switch( stream.id ) {
			// Each case adds an item holding the display value, an integer raw value and the Unity
			// frame time t. Stream types without a case, such as the dyno types, get no item from
			// an ECU packet.
			case LiveDataTypes.PositionErrors:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( liveDataPacket.positionSensorErrors , liveDataPacket.positionSensorErrors , t ) );
				break;
			case LiveDataTypes.BatteryVoltage:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.BatteryVoltageRawToHuman( liveDataPacket.sensor_values[0] ) , liveDataPacket.sensor_values[0] , t ) );
				break;
			case LiveDataTypes.AirTemperature:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.AirTemperatureRawToHuman( liveDataPacket.sensor_values[1] ) , liveDataPacket.sensor_values[1] , t ) );
				break;
			case LiveDataTypes.ThrottlePosition:
				// The display value is sensor_values[2] divided by 10, so 455 becomes 45.5. The
				// raw slot stores analogue_values[2] instead.
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( ( liveDataPacket.sensor_values[2] / 10.0f ) , liveDataPacket.analogue_values[2] , t ) );
				break;
			case LiveDataTypes.ManifoldPressure:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( ( liveDataPacket.sensor_values[3] ) , liveDataPacket.sensor_values[3] , t ) );
				break;
			case LiveDataTypes.CoolantTemperature:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.CoolantTemperatureRawToHuman( liveDataPacket.sensor_values[4] ) , liveDataPacket.sensor_values[4] , t ) );
				break;
			case LiveDataTypes.AirFuelRatio:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.AirFuelRatioRawToHuman( liveDataPacket.sensor_values[5] ) , liveDataPacket.sensor_values[5] , t ) );
				break;
			case LiveDataTypes.Lambda:
				// Reads the same sensor slot 5 as Air Fuel Ratio, passed through a different
				// converter.
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.LambdaRawToHuman( liveDataPacket.sensor_values[5] ) , liveDataPacket.sensor_values[5] , t ) );
				break;
			case LiveDataTypes.ExternalADC:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( liveDataPacket.analogue_values[6] , liveDataPacket.analogue_values[6] , t ) );
				break;
			case LiveDataTypes.ExternalThermocouple:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.ExternalThermocoupleRawToHuman( liveDataPacket.sensor_values[7] ) , liveDataPacket.analogue_values[7] , t ) );
				break;
			case LiveDataTypes.EngineSpeed:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.EngineSpeedRawToHuman( liveDataPacket.engineSpeed ) , liveDataPacket.engineSpeed , t ) );
				break;
			case LiveDataTypes.EngineAcceleration:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( liveDataPacket.engineAcceleration , liveDataPacket.engineAcceleration , t ) );
				break;
			case LiveDataTypes.InjectorDeadTime:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.InjectorDeadTimeRawToHuman( liveDataPacket.injectorDeadTime ) , liveDataPacket.injectorDeadTime , t ) );
				break;
			case LiveDataTypes.FuelCoolantTempCompensation:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.FuelCoolantTemperatureCompensationRawToHuman( liveDataPacket.fuelCoolantTemperatureCompensation ) , liveDataPacket.fuelCoolantTemperatureCompensation , t ) );
				break;
			case LiveDataTypes.StartupEnrichment:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.FuelCoolantTemperatureCompensationRawToHuman( liveDataPacket.startupEnrichment ) , liveDataPacket.startupEnrichment , t ) );
				break;
			case LiveDataTypes.FuelAirTempCompensation:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.FuelAirTemperatureCompensationRawToHuman( liveDataPacket.fuelAirTemperatureCompensation ) , liveDataPacket.fuelAirTemperatureCompensation , t ) );
				break;
			case LiveDataTypes.BaseIgnitionAdvance:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.IgnitionAdvanceRawToHuman( liveDataPacket.ignitionMapAdvance ) , liveDataPacket.ignitionMapAdvance , t ) );
				break;
			case LiveDataTypes.CompensatedIgnitionAdvance:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.IgnitionAdvanceRawToHuman( liveDataPacket.ignitionCompensatedAdvance ) , liveDataPacket.ignitionCompensatedAdvance, t ) );
				break;
			case LiveDataTypes.BoostDuty:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( liveDataPacket.boostDuty , liveDataPacket.boostDuty , t ) );
				break;
			case LiveDataTypes.BaseFuelTime:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.FuelTimeRawToHuman( liveDataPacket.fuelMapBaseValue ) , liveDataPacket.fuelMapBaseValue , t ) );
				break;
			case LiveDataTypes.CompensatedFuelTime:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.FuelTimeRawToHuman( liveDataPacket.cylinderRequiredFuel ) , liveDataPacket.cylinderRequiredFuel, t ) );
				break;
			case LiveDataTypes.CoilDwellTime:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.DwellTimeRawToHuman( liveDataPacket.dwellTime ) , liveDataPacket.dwellTime , t ) );
				break;
			case LiveDataTypes.IgnitionCoolantTempAdvance:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.IgnCompRawToHuman( liveDataPacket.ignitionCoolantTempAdvance ) , liveDataPacket.ignitionCoolantTempAdvance , t ) );
				break;
			case LiveDataTypes.IgnitionAirTempAdvance:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.IgnCompRawToHuman( liveDataPacket.ignitionAirTempAdvance ) , liveDataPacket.ignitionAirTempAdvance , t ) );
				break;
			case LiveDataTypes.ADCAirTempSensor:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.SensorResistanceRawToHuman(liveDataPacket.analogue_values[1]) , liveDataPacket.analogue_values[1] , t ) );
				break;
			case LiveDataTypes.ADCCoolantSensor:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.SensorResistanceRawToHuman(liveDataPacket.analogue_values[4]) , liveDataPacket.analogue_values[4] , t ) );
				break;
			case LiveDataTypes.ADCBatteryVoltage:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.ADCVoltageRawToHuman(liveDataPacket.analogue_values[0]) , liveDataPacket.analogue_values[0] , t ) );
				break;
			case LiveDataTypes.ADCMAPSensor:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.ADCVoltageRawToHuman(liveDataPacket.analogue_values[3]) , liveDataPacket.analogue_values[3] , t ) );
				break;
			case LiveDataTypes.ADCEGT:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( ( liveDataPacket.analogue_values[7] ) , liveDataPacket.analogue_values[7] , t ) );
				break;
			case LiveDataTypes.ADCAFR:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.ADCVoltageRawToHuman(liveDataPacket.analogue_values[5]) , liveDataPacket.analogue_values[5] , t ) );
				break;
			case LiveDataTypes.ADCExternal:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( ( liveDataPacket.analogue_values[6] ) , liveDataPacket.analogue_values[6] , t ) );
				break;
			case LiveDataTypes.ADCTPS:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( ( liveDataPacket.analogue_values[2] ) , liveDataPacket.analogue_values[2] , t ) );
				break;
			case LiveDataTypes.EngineRotations:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( liveDataPacket.engineRotations , liveDataPacket.engineRotations , t ) );
				break;
			case LiveDataTypes.KnockCount:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( liveDataPacket.knockCount , liveDataPacket.knockCount , t ) );
				break;
			case LiveDataTypes.FuelEconomy:
				// Multiplies the converted fuel time by twice the raw engineSpeed per 60. For
				// example, a fuel time of 5 with engineSpeed 3000 gives 5 * (50 * 2) = 500. The
				// result is clamped at 6000, the stream's upper bound.
				float fuelEconomy = VelroTroRawValueConverter_001.FuelTimeRawToHuman( liveDataPacket.cylinderRequiredFuel ) * ( ( liveDataPacket.engineSpeed / 60f ) * 2f );
				if( fuelEconomy > 6000 ) {
					fuelEconomy = 6000;
				}
				// Casting to int truncates, so 499.9 is stored raw as 499.
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( fuelEconomy , (int)fuelEconomy , t ) );
				break;
			case LiveDataTypes.PWMValveDuty:
				// Scales a 0–180 raw value to a percentage: 90 gives 50 and 180 gives 100.
				float dutyShownAsPercentage = liveDataPacket.pwmValveDuty / 180.0f * 100.0f;		// Someone had great fun with duty cycles			
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( dutyShownAsPercentage , liveDataPacket.pwmValveDuty , t ) );
				break;
			case LiveDataTypes.TransientFuelEnrichment:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( VelroTroRawValueConverter_001.FuelTimeRawToHuman( liveDataPacket.transientEnrichment ) , liveDataPacket.transientEnrichment , t ) );
				break;
			case LiveDataTypes.ErrorFlags:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( liveDataPacket.errorFlags , liveDataPacket.errorFlags , t ) );
				break;
			case LiveDataTypes.ClosedLoopFuelCorrection:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( liveDataPacket.closedLoopFuelCorrection , liveDataPacket.closedLoopFuelCorrection , t ) );
				break;
			case LiveDataTypes.MapRateOfChange:
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( liveDataPacket.mapRateOfChange , liveDataPacket.mapRateOfChange , t ) );
				break;
			case LiveDataTypes.InjectorDuty:
				// For example, a pulse length of 10 against a cap of 20 gives 50 percent. A capped
				// pulse gives exactly 100. At 0 RPM the cap is infinity, so the duty shows 0.
				float injectorDutyCycle = injectorPulseLength / deadTimeMax * 100f;
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( injectorDutyCycle , (int)injectorDutyCycle , t ) );
				break;
			case LiveDataTypes.InjectorPulseLength:
				// Divides the total pulse by the injector count and caps it at the cap divided by
				// that count. For example, (8 + 1*2) / 2 = 5, against a cap of 20/2 = 10.
				float injectorPulseLengthPerCylinder = ( calFuelTime + ( deadTime * injectorCount ) ) / injectorCount;
				if( injectorPulseLengthPerCylinder > deadTimeMax / injectorCount) {
					injectorPulseLengthPerCylinder = deadTimeMax / injectorCount;
				}
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( injectorPulseLengthPerCylinder , (int)injectorPulseLengthPerCylinder , t ) );
				break;
			case LiveDataTypes.SerialErrors:
				// Reads the serial error counter kept in GridFlags rather than a packet field.
				stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( GridFlags.serialErrors , GridFlags.serialErrors , t ) );
				break;
			}		

			// GetLatestDataItemFromStream returns null for an empty stream. The
			// NullReferenceException that follows is caught, so empty streams simply keep their
			// stats. Streams that got no item this packet re-check their last item.
			try {
				if( GetLatestDataItemFromStream(stream).liveDataValue > stream.dataMax ) {
					stream.dataMax = GetLatestDataItemFromStream(stream).liveDataValue;
				}
				if( GetLatestDataItemFromStream(stream).liveDataValue < stream.dataMin ) {
					stream.dataMin = GetLatestDataItemFromStream(stream).liveDataValue;
				}
			} catch( Exception ) {
			}
		}
		
		// Every ECU packet produces exactly one buffered row, unless disk logging has failed.
		CreateLogString();
				
	}
	
	/// <summary>
	/// Parses one dyno JSON packet and adds an item to each dyno stream. Measured values come from
	/// short keys, and derived values come from other streams' latest items.
	/// </summary>
	public static void ProcessDynoDataPacket( string json ) {
	
		// Any exception jumps to the outer catch, which logs the message and skips the remaining
		// streams and the log row for this packet. Items already added stay in their streams.
		try {
	
			if( logStartTicks == 0 ) {
				logStartTicks = System.DateTime.Now.Ticks;
			}
	
			JSONNode packet = JSON.Parse( json );	
			
			// What time is it?
			float t = Time.time;

			// Loop through raw numbers array and add them to their streams
			foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
		
				// Trimmed here too, as the ECU packets do, for a dyno run with no ECU connected.
				if( stream.streamItems.Count > maxStreamItems ) {
					stream.streamItems.RemoveAt(0);
				}

				// What does this stream need that's in the raw data stream?
				switch( stream.id ) {
					case LiveDataTypes.DynoControlInput:
						// Each directly measured dyno value is read twice from its key, once as a
						// float for display and once as an int for the raw slot.
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( packet["CI"].AsFloat , packet["CI"].AsInt , t ) );
						break;
					case LiveDataTypes.DynoAccel:
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( packet["EAR"].AsFloat , packet["EAR"].AsInt , t ) );
						break;
        case LiveDataTypes.FlywheelTorque:
            // Divides roller torque by the speed ratio. Both streams come earlier in the dyno
            // list, so they already hold this packet's values. For example, 300 / 3 gives 100. A
            // zero or missing ratio leaves the torque at 0.
            float engineTorque = 0;
            try {
                float rawTorque = GetDataItemFromLiveDataType(LiveDataTypes.DynoRollerTorque).liveDataValue;
                float engineSpeedRatio = GetDataItemFromLiveDataType(LiveDataTypes.DynoRollerEngineSpeedRatio).liveDataValue;
                if (engineSpeedRatio > 0) {
                    engineTorque = rawTorque / engineSpeedRatio;
                }
            } catch {
                // no data =(
            }
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( engineTorque , (int)engineTorque , t ) );
            break;
					case LiveDataTypes.DynoRollerAccelTorque:
						// 0.737562 is the newton-metre to foot-pound factor, matching the ft lb
						// unit of these torque streams.
						float accelTorque = packet["ETA"].AsFloat * 0.737562f;
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( accelTorque , (int)accelTorque , t ) );
						break;
					case LiveDataTypes.DynoRollerSpeed:
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( packet["ES"].AsFloat , packet["ES"].AsInt , t ) );
						break;
					case LiveDataTypes.DynoRollerLoad:
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( packet["EL"].AsFloat , packet["EL"].AsInt , t ) );
						break;
					case LiveDataTypes.DynoRollerDemand:
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( packet["ED"].AsFloat , packet["ED"].AsInt , t ) );
						break;
					case LiveDataTypes.DynoBrakeCurrent:
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( packet["EC"].AsFloat , packet["EC"].AsInt , t ) );
						break;
					case LiveDataTypes.DynoRollerEngineSpeedRatio:
						// Engine RPM divided by roller speed. For example, 6000 / 2000 gives 3.
						// The engine speed is the latest ECU item and may predate this packet. If
						// either value is zero or missing, the ratio is 0.
						float speedRatio = 0;
						float engineSpeed = 0;				
						float rollSpeed = 0;
						try {
							engineSpeed = GetDataItemFromLiveDataType(LiveDataTypes.EngineSpeed).liveDataValue;
							rollSpeed = GetDataItemFromLiveDataType(LiveDataTypes.DynoRollerSpeed).liveDataValue;
						} catch( Exception ) {
						}
						if( engineSpeed != 0 && rollSpeed !=0 ) {
							speedRatio = engineSpeed / rollSpeed;
						}
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( speedRatio , (int)speedRatio , t ) );
						break;
					case LiveDataTypes.DynoRollerTorque:
						// Converted the same way as the acceleration torque. Flywheel torque,
						// power and the torque average all read this stream after it is filled.
						float staticTorque = packet["ETS"].AsFloat * 0.737562f;
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( staticTorque , (int)staticTorque , t ) );
						break;
					case LiveDataTypes.DynoRollerTorqueAveraged:
						// Averages the last averagingSamples roller-torque items, including the
						// one just added, then rounds with decimal Math.Round. That call rounds
						// halves to even by default, so 12.5 becomes 12 and 13.5 becomes 14.
						float averagedTorque = GetAveragedLatestDataItemFromLiveDataType( LiveDataTypes.DynoRollerTorque , GridFlags.config.averagingSamples );						
						decimal roundedTorque = System.Math.Round( (decimal)averagedTorque , 0 );
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( (float)roundedTorque , (int)roundedTorque , t ) );
						break;
					case LiveDataTypes.DynoRollerPower:
						float rollerSpeed = GetDataItemFromLiveDataType( LiveDataTypes.DynoRollerSpeed ).liveDataValue;
						float rollerTorque = GetDataItemFromLiveDataType( LiveDataTypes.DynoRollerTorque ).liveDataValue;
						// This is the rpm-times-foot-pound horsepower formula. For example, 2000 *
						// 262.6 / 5252 gives 100. If either stream has no item, the null
						// dereference ends this packet in the outer catch.
						float hp = rollerSpeed * rollerTorque / 5252f;
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( hp , (int)hp , t ) );
						break;
					case LiveDataTypes.DynoRollerPowerAveraged:
						// Averages the power item just added along with earlier ones, rounded the
						// same way as the averaged torque.
						float averagedPower = GetAveragedLatestDataItemFromLiveDataType( LiveDataTypes.DynoRollerPower , GridFlags.config.averagingSamples );						
						decimal roundedPower = System.Math.Round( (decimal)averagedPower , 0 );
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( (float)roundedPower , (int)roundedPower , t ) );
						break;
					case LiveDataTypes.DynoControlOutput:
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( packet["CO"].AsFloat , packet["CO"].AsInt , t ) );
						break;
					case LiveDataTypes.DynoTime:
						stream.streamItems.Add( new VelroTroLiveDataStreamItem_001 ( packet["Time"].AsFloat , packet["Time"].AsInt , t ) );
						break;
				}
				
				// Data stats
				try {
					// Same min and max update as for ECU packets. Empty streams throw and are
					// skipped.
					if( GetLatestDataItemFromStream(stream).liveDataValue > stream.dataMax ) {
						stream.dataMax = GetLatestDataItemFromStream(stream).liveDataValue;
					}
					if( GetLatestDataItemFromStream(stream).liveDataValue < stream.dataMin ) {
						stream.dataMin = GetLatestDataItemFromStream(stream).liveDataValue;
					}
				} catch( Exception ) {
				}				
			}
			
			// Builds a row from dyno packets only when there is no serial handler or it is not
			// synced. Otherwise the ECU packet path supplies the rows, and each row still picks up
			// the latest dyno items.
			if( VelrotroConfigDataHandler.serialHandler == null || !GridFlags.syncedWithECU ) {
				CreateLogString();
			}

		} catch( Exception e ) {
			Debug.Log("Dyno packet processing exception: " + e.Message);
		}
		
	}	
	
	/// <summary>
	/// Snapshots the latest value of every stream into one CSV row, led by elapsed seconds, in
	/// dataStreams order. Each field, the last included, ends with a comma.
	/// </summary>
	public static void CreateLogString() {
	
		if( loggingToDiskFailed ) {
			return;
		}
	
		// One tick is 100 ns, so 25,000,000 elapsed ticks give 2.5 seconds. If no packet has set
		// logStartTicks yet, the elapsed time counts from tick zero.
		long elapsedTicks = System.DateTime.Now.Ticks - logStartTicks;	
		TimeSpan ts = new TimeSpan( elapsedTicks );
		
		// Invariant culture keeps a dot as the decimal separator, so a comma-decimal locale cannot
		// add extra CSV fields.
		string log = ts.TotalSeconds.ToString( System.Globalization.CultureInfo.InvariantCulture ) + ",";
		
		// Loop through the streams and append their latest values
		foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
						
			// Data stats
			try {
				// A stream with no items throws here and writes 0.0 instead. This keeps one field
				// per stream so the columns stay aligned. The same pass also refreshes each
				// stream's min and max.
				log = log + GetLatestDataItemFromStream(stream).liveDataValue.ToString( System.Globalization.CultureInfo.InvariantCulture ) + ",";
				if( GetLatestDataItemFromStream(stream).liveDataValue > stream.dataMax ) {
					stream.dataMax = GetLatestDataItemFromStream(stream).liveDataValue;
				}
				if( GetLatestDataItemFromStream(stream).liveDataValue < stream.dataMin ) {
					stream.dataMin = GetLatestDataItemFromStream(stream).liveDataValue;
				}
			} catch {
				log += "0.0,";
			}
			
		}
		
		// Add the log string to the log data array
		if( log != string.Empty ) {
			logData.Add( log );
		}
		
	}
	
	/// <summary>
	/// Flushes buffered rows to a CSV file, writing the header first when the file is new. Rows are
	/// written only once more than 10 are waiting.
	/// </summary>
	public static void SaveLogData() {
	
		// After a failure the buffer is dropped, not kept, so memory does not grow for the rest of
		// the run.
		if( loggingToDiskFailed ) {
			logData.Clear();
			return;
		}
	
		// The file name is chosen once per run, on the first call, and then reused by every later
		// flush.
		if( logPath == string.Empty ) {
	
			string logExtension = ".csv";
			string logDir = GridFlags.appDirectory + "//log//";
			// The name is built from the current day, month and year joined by dots, with no zero
			// padding.
			string logFileBase = logDir + System.DateTime.Now.Day.ToString() + "."+ System.DateTime.Now.Month.ToString() + "."+ System.DateTime.Now.Year.ToString(); 
			int logFileIterator = 0;
			
			string testPath = logFileBase + logExtension;
			
			// If base.csv exists, the loop tries base(0).csv, then base(1).csv, and so on, until
			// it finds a name that is free.
			while( System.IO.File.Exists( testPath ) ) {			
				testPath = logFileBase + "("+logFileIterator.ToString()+")"+ logExtension;			
				logFileIterator++;
			}
			
			logPath = testPath;
			
		}
	
		// Kick off a new file
		// Has the log file adopted a log path?
		if( !File.Exists( logPath ) && logData.Count != 0 ) {
			Debug.Log("SaveLogData: Trigger new log file.");
			string firstLine = "Time (s), ";
			foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
				firstLine = firstLine + stream.streamName + "(" + stream.streamUnitString + "), ";
			}
			try {
				// WriteAllText creates the file with the header line. Any failure turns off
				// logging for the run and raises the on-screen warning through GridFlags.
				System.IO.File.WriteAllText( logPath , firstLine + "\n" ); // Also adds a line break after it
			} catch {
				// Catch permission block?
				loggingToDiskFailed = true;					
				GridFlags.message = true;
				GridFlags.messageText = "WARNING: CSV logging failure.";
			}
		}
		
		// There is already a file, so no header required
		if( File.Exists( logPath ) && logData.Count > 10 ) {

			// Runs only once at least 11 rows are waiting, then drains the whole buffer. Each row
			// opens its own appending writer, so a failure leaves the unwritten rows in place
			// until the next call clears them.
			while ( logData.Count > 0 ) {
			
				try {
			
					using( StreamWriter sw = new StreamWriter( logPath , true ) ) {
						sw.WriteLine( logData[0] );
					}			
					
					logData.RemoveAt(0);
					
				} catch {
					// Catch permission block?
					loggingToDiskFailed = true;					
					GridFlags.message = true;
					GridFlags.messageText = "WARNING: CSV logging failure.";
					break;
				}

			}
			
		}
		
	}
	
  	/// <summary>
  	/// Matches names with ordinal, case-sensitive string equality and returns the first match, or
  	/// null when no stream has that name.
  	/// </summary>
  	public static VelroTroLiveDataStream_001 GetStreamFromName( string name ) {
		foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
			if( stream.streamName.Equals( name ) ) {
				return stream;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Returns null for a null stream or an empty one. Most callers dereference the result at once,
	/// which is why they sit inside try blocks.
	/// </summary>
	public static VelroTroLiveDataStreamItem_001 GetLatestDataItemFromStream( VelroTroLiveDataStream_001 stream ) {
		if( stream == null || stream.streamItems.Count == 0 ) {
			return null;
		}
		return stream.streamItems[stream.streamItems.Count -1];
	}
	
	/// <summary>
	/// Returns the first stream with this type id, or null if none has been created. Dyno types,
	/// for example, return null until AddDynoStreams runs.
	/// </summary>
	public static VelroTroLiveDataStream_001 GetDataStreamFromLiveDataType( LiveDataTypes liveDataType ) {
		foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
			if( stream.id == liveDataType ) {
				return stream;
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the newest item of the first stream with this type. The result is null both when no
	/// such stream exists and when it has no items yet.
	/// </summary>
	public static VelroTroLiveDataStreamItem_001 GetDataItemFromLiveDataType( LiveDataTypes liveDataType ) {
		foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
			if( stream.id == liveDataType ) {
				return GetLatestDataItemFromStream( stream );
			}
		}
		return null;
	}	
	
	/// <summary>
	/// Returns 0 when no stream matches or when the stream is empty, since the null dereference is
	/// caught. A real reading of 0 therefore looks the same as no data.
	/// </summary>
	public static float GetLatestDataItemFromLiveDataType( LiveDataTypes liveDataType ) {
		try {
			foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
				if( stream.id == liveDataType ) {
					return GetLatestDataItemFromStream( stream ).liveDataValue;
				}
			}
		} catch( Exception ) {
		}		
		return 0;
	}	
	
	/// <summary>
	/// Averages the newest items of the first matching stream, with the sample count clamped to at
	/// most 1000, at most the number of items, and at least 1.
	/// </summary>
	public static float GetAveragedLatestDataItemFromLiveDataType( LiveDataTypes liveDataType , int samples ) {
		try {
			foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
				if( stream.id == liveDataType ) {
					double avg = 0;
					
					if( samples > 1000 ) {
						samples = 1000;
					}
					
					if( samples > stream.streamItems.Count ) {
						samples = stream.streamItems.Count;
					}
					
					if( samples < 1 ) {
						samples = 1;
					}
					
					// For example, with 10 items and 4 samples, first is 6 and items 6 to 9 are
					// averaged. With no items the count becomes 1, index -1 throws, and the method
					// returns 0.
					int first = stream.streamItems.Count - samples;
					
					for( int i = first; i < stream.streamItems.Count; i++ ) {					
						avg += stream.streamItems[i].liveDataValue;
					}
					return (float)(avg / samples);
				}
			}
		} catch( Exception ) {
		}		
		return 0;
	}
		
	/// <summary>
	/// Sets the extremes inverted, with dataMax taken from min and dataMin from max. Any new value
	/// above min then becomes the max, and any value below max becomes the min.
	/// </summary>
	public static void ResetDataStreamStats() {
		foreach( VelroTroLiveDataStream_001 stream in dataStreams ) {
			stream.dataMax = stream.min;
			stream.dataMin = stream.max;
		}
	}
		
}

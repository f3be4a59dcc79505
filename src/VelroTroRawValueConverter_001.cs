/// <summary>
/// Converts the ECU's raw values to human units. The engine simulator and the ECU produce raw
/// values on these scales.
/// </summary>
public static class VelroTroRawValueConverter_001
{
    /// <summary>
    /// Turns raw integers from the ECU's live packets into display units using fixed
    /// scale-and-offset formulas. Every method is stateless and depends only on its argument. Air
    /// and coolant temperature share one formula, and LambdaRawToHuman builds on
    /// AirFuelRatioRawToHuman. The last two methods take an 8-bit ADC reading rather than a packet
    /// field.
    /// </summary>
    public static float EngineSpeedRawToHuman(int raw)
    {
        // Raw engine speed is already in final units, so 900 stays 900.
        return raw;
    }
    //------------------------------------------------------------------------------------------

    public static float BatteryVoltageRawToHuman(int raw)
    {
        // Hundredths: 1380 becomes 13.8.
        return raw / 100f;
    }
    //------------------------------------------------------------------------------------------

    public static float AirTemperatureRawToHuman(int raw)
    {
        // Tenths offset by 40: 650 gives 65 - 40 = 25.
        return raw / 10f - 40f;
    }
    //------------------------------------------------------------------------------------------

    public static float CoolantTemperatureRawToHuman(int raw)
    {
        // Same scale as air temperature: 1200 gives 120 - 40 = 80.
        return raw / 10f - 40f;
    }
    //------------------------------------------------------------------------------------------

    public static float AirFuelRatioRawToHuman(int raw)
    {
        // Tenths: 147 becomes 14.7.
        return raw / 10f;
    }
    //------------------------------------------------------------------------------------------

    public static float LambdaRawToHuman(int raw)
    {
        // 147 gives 14.7 / 14.7 = 1.0.
        return AirFuelRatioRawToHuman(raw) / 14.7f;
    }
    //------------------------------------------------------------------------------------------

    public static float ExternalThermocoupleRawToHuman(int raw)
    {
        // Quarters: 2400 becomes 600.
        return raw / 4f;
    }
    //------------------------------------------------------------------------------------------

    public static float FuelTimeRawToHuman(int raw)
    {
        // 1000 becomes 4.0.
        return raw * 0.004f;
    }
    //------------------------------------------------------------------------------------------

    public static float InjectorDeadTimeRawToHuman(int raw)
    {
        // 50 becomes 1.0.
        return raw * 0.02f;
    }
    //------------------------------------------------------------------------------------------

    public static float DwellTimeRawToHuman(int raw)
    {
        // 30 becomes 3.0.
        return raw / 10f;
    }
    //------------------------------------------------------------------------------------------

    public static float IgnitionAdvanceRawToHuman(int raw)
    {
        // Half steps offset by 6: 32 gives 16 - 6 = 10.
        return raw / 2f - 6f;
    }
    //------------------------------------------------------------------------------------------

    // The compensations are signed bytes in half degrees.
    public static float IgnCompRawToHuman(int raw)
    {
        // The byte cast keeps the low 8 bits and sbyte reads them as signed, so 250 becomes -6 and
        // then -3.0.
        return (sbyte)(byte)raw / 2f;
    }
    //------------------------------------------------------------------------------------------

    public static float FuelCoolantTemperatureCompensationRawToHuman(int raw)
    {
        // Passed through unchanged: 100 stays 100.
        return raw;
    }
    //------------------------------------------------------------------------------------------

    public static float FuelAirTemperatureCompensationRawToHuman(int raw)
    {
        return raw;
    }
    //------------------------------------------------------------------------------------------

    // Thermistor resistance from its 8-bit ADC reading, with a 2200 ohm pull-up.
    public static float SensorResistanceRawToHuman(int adc)
    {
        // Adc 127 gives about 2183; adc 255 divides by zero, which in float arithmetic yields
        // infinity.
        return 2200f * adc / (255f - adc);
    }
    //------------------------------------------------------------------------------------------

    public static float ADCVoltageRawToHuman(int adc)
    {
        // Scales 0..255 onto 0..5, so 255 gives 5.0.
        return adc * 5f / 255f;
    }
    //------------------------------------------------------------------------------------------
}

using System;

/// <summary>
/// A simple simulated engine for editor mode. Each SimulateEngine call moves the engine speed one
/// step along a sweep between idle and about 6000 RPM, and fills packet in raw units, as the ECU
/// would send it.
/// </summary>
public class VelroTroEngineSimulator_001
{
    const int IdleSpeed = 900;
    const int MaxSpeed = 6000;
    const int SpeedStep = 50;

    public USARTLiveDataPacket_001 packet = new USARTLiveDataPacket_001
    {
        analogue_values = new byte[8],
        sensor_values = new UInt16[8]
    };

    private int mSpeed = IdleSpeed;
    private int mDirection = 1;
    //------------------------------------------------------------------------------------------

    public void SimulateEngine()
    {
        if (mSpeed + mDirection * SpeedStep > MaxSpeed || mSpeed + mDirection * SpeedStep < IdleSpeed)
            mDirection = -mDirection;
        mSpeed += mDirection * SpeedStep;

        // Load follows speed: 0 at idle, 1 at the top of the sweep.
        float load = (mSpeed - IdleSpeed) / (float)(MaxSpeed - IdleSpeed);
        int map = (int)(300 + 700 * load);
        int fuel = (int)(500 + 2000 * load);

        packet.mapRateOfChange = (Int16)(map - packet.sensor_values[3]);
        packet.engineAcceleration = (Int16)(mSpeed - packet.engineSpeed);
        packet.engineSpeed = (UInt16)mSpeed;
        packet.engineRotations++;

        packet.sensor_values[0] = 1380;                     // 13.8 V
        packet.sensor_values[1] = 650;                      // 25 C
        packet.sensor_values[2] = (UInt16)(1000 * load);    // throttle in tenths of a percent
        packet.sensor_values[3] = (UInt16)map;              // mBar
        packet.sensor_values[4] = 1200;                     // 80 C
        packet.sensor_values[5] = 147;                      // AFR 14.7
        packet.sensor_values[7] = 2400;                     // 600 C
        packet.analogue_values[0] = 180;
        packet.analogue_values[1] = 120;
        packet.analogue_values[2] = (byte)(255 * load);
        packet.analogue_values[3] = (byte)(map * 255 / 3000);
        packet.analogue_values[4] = 40;
        packet.analogue_values[5] = 100;
        packet.analogue_values[7] = 150;

        packet.injectorDeadTime = 50;                       // 1 ms
        packet.fuelMapBaseValue = (UInt16)fuel;
        packet.cylinderRequiredFuel = (UInt16)fuel;
        packet.fuelCoolantTemperatureCompensation = 100;
        packet.fuelAirTemperatureCompensation = 100;
        packet.startupEnrichment = 100;
        packet.closedLoopFuelCorrection = 100;

        packet.ignitionMapAdvance = (byte)(32 + 50 * load); // 10 to 35 degrees
        packet.ignitionCompensatedAdvance = packet.ignitionMapAdvance;
        packet.dwellTime = 30;                              // 3 ms
        packet.pwmValveDuty = 90;
    }
    //------------------------------------------------------------------------------------------
}

/*
 * Serialisable settings, defaulting to 10 averaging samples.
 */
using UnityEngine;
using System.Xml.Serialization;

public class TunerConfig
{
    public int averagingSamples;

    public TunerConfig()
    {
        averagingSamples = 10;
    }
}

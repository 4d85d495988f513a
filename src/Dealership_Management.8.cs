using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;

// A parking slot of a dealership, where one car can be listed for sale.
public class ParkingSlot
{
    public string Name;
    public Vector3 Position;
    public bool IsOnSale;
    public int Price;
    public string Plate;
    public string ModelName; // a model name, or a model hash written as a number
    public int RespawnAttempts;
}

// A customer ped walking to, standing at or leaving one slot of a dealership.
public class CustomerInfo
{
    public Ped Ped;
    public string DisplayName;
    public string DealershipName;
    public string AssignedSlotName;
    public string ModelName;
    public string Gender;
    public string CustomerType; // "Normal" or "Cop"
    public Vector3 EntrancePos;
    public int SpawnTimeMs;
    public int DespawnAtMs;
    public int StandStartTime;
    public bool HeadingBack;
    public bool PromptShown;
    public bool InNegotiation;
}

public class PremiumFeatureInfo
{
    public string Name;
    public string Desc;

    public PremiumFeatureInfo(string name, string desc)
    {
        Name = name;
        Desc = desc;
    }
}

public class PremiumLocationInfo
{
    public string FeatureName;
    public Vector3 Position;
    public BlipSprite Sprite;
    public BlipColor Color;
    public Blip BlipRef;

    public PremiumLocationInfo(string featureName, Vector3 position, BlipSprite sprite, BlipColor color)
    {
        FeatureName = featureName;
        Position = position;
        Sprite = sprite;
        Color = color;
    }
}

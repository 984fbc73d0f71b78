/*
 * Spawn builds a GameObject carrying this spark and a small EffectLight, seeded with the given
 * velocity. Each frame, Update ages the spark, pulls it down, moves it and dims the light, then
 * destroys the GameObject after half a second.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace GTFO.EZ.AbsurdWeapons;

// One trail spark: takes the wind it's thrown with, falls, and its small light fades out.
internal sealed class FallingSpark : MonoBehaviour
{
    private const float Lifetime = 0.5f;
    private const float Gravity = 9.8f;

    private static readonly Color SparkColor = new(1f, 0.6f, 0.2f);

    private Vector3 velocity;
    private float age;
    private EffectLight? light;

    public FallingSpark(IntPtr ptr) : base(ptr) { }

    [HideFromIl2CppAttribute]
    internal static void Spawn(Vector3 position, Vector3 velocity)
    {
        GameObject go = new("GTFO.EZ.AbsurdWeapons Rocket Spark");
        go.transform.position = position;

        FallingSpark spark = go.AddComponent<FallingSpark>();
        spark.velocity = velocity;

        spark.light = go.AddComponent<EffectLight>();
        spark.light.Color = SparkColor;
        spark.light.Range = 1.5f;
        spark.light.Intensity = 2f;
        spark.light.enabled = true;
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (age >= Lifetime)
        {
            // Returning here stops a spark that is being destroyed from moving or dimming once
            // more.
            Destroy(gameObject);
            return;
        }

        // Velocity is updated before position, so each step's gravity already affects that frame's
        // movement.
        velocity += Vector3.down * (Gravity * Time.deltaTime);
        transform.position += velocity * Time.deltaTime;

        // The light dims linearly from 2 to 0 over the lifetime, for example to 1 at age 0.25.
        light!.Intensity = 2f * (1f - age / Lifetime);
    }
}

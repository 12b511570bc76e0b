/*
 * Builds seven scanlines of samples over a sphere cap with a two-sample gap in the middle line,
 * fits a moving-least-squares projection target from them, moves four points lying just outside
 * the sphere onto that surface and prints each pair. It then measures the polyline through the
 * projected points and sends each one as text through an MQTT broker, subscribing first so the
 * same client gets them back. A countdown of one per point must reach zero within ten seconds, or
 * the run ends in a TimeoutException after disconnecting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Beaver.Mqtt;
using g3;
using PointSample = g3.ScanlineNeighborhoodQuery.PointSample;

// Scanlines over the cap of a sphere of radius 5 at the origin, with a gap in the middle line
// whose edges are marked as hole boundaries.
const double R = 5, Step = 0.1;
var lines = new List<PointSample[]>();
for (int l = 0; l < 7; ++l)
{
    var line = new List<PointSample>();
    for (int s = 0; s < 21; ++s)
    {
        // Samples 12 and 13 of the middle line are dropped, so that line holds 19 samples instead
        // of 21.
        if (l == 3 && (s == 12 || s == 13))
            continue;
        double x = (s - 10) * Step, y = (l - 3) * Step;
        // With R = 5 and |x|, |y| at most 1, the square root always has a positive argument.
        var p = new Vector3d(x, y, Math.Sqrt(R * R - x * x - y * y));
        double spacing = line.Count > 0 ? p.Distance(line[line.Count - 1].Position) : Step;
        line.Add(new PointSample
        {
            Position = p, Line = l, Sample = s,
            Reliability = ScanlineNeighborhoodQuery.ReliabilityFromSpacing(spacing, Step),
            HoleBoundary = l == 3 && (s == 11 || s == 14)
        });
    }
    lines.Add(line.ToArray());
}

var target = MLSIntegration.CreateProjectionTargetFromScanlines(new ScanlineNeighborhoodQuery(lines));
Vector3d[] points = { new Vector3d(-0.5, 0.2, 5.3), new Vector3d(0, 0, 5.5), new Vector3d(0.3, 0.1, 5.4), new Vector3d(0.6, -0.1, 5.2) };
var projected = new Vector3d[points.Length];
for (int i = 0; i < points.Length; ++i)
{
    // No vertex id is passed, so vid keeps its default of -1.
    projected[i] = target.Project(points[i]);
    Console.WriteLine($"{Text(points[i])} -> {Text(projected[i])}");
}

var curve = new PointCurve(projected);
// Index VertexCount - 2 with fraction 1 ends the sum at the last vertex, so the closing segment
// back to the first vertex is left out. With four points that leaves the three segments between
// them.
Console.WriteLine($"length along the projected points: {curve.GetLength(curve.VertexCount - 2, 1.0):F4}");

var service = new MqttClientService();
// The handler calls Signal once for each message that arrives on the subscribed topic.
using var received = new CountdownEvent(projected.Length);
service.HandleReceivedMessage = (topic, text) =>
{
    Console.WriteLine($"received on {topic}: {text}");
    received.Signal();
};
// Each run gets a fresh client id. A second client with the same id makes the broker close the
// first, as the test of HandleConnectionClosed relies on.
service.Connect("example-" + Guid.NewGuid().ToString("N"), "example", "example");
// Subscribing before the first Publish lets the client receive its own messages.
service.Subscribe("example/points");
foreach (var p in projected)
    service.Publish("example/points", Text(p));
bool all = received.Wait(TimeSpan.FromSeconds(10));
// Disconnect runs before the timeout check, so the connection is closed on both outcomes.
service.Disconnect();
if (!all)
    throw new TimeoutException("not every message came back from the broker");

static string Text(Vector3d p) => $"({p.x:F4}, {p.y:F4}, {p.z:F4})";

/// <summary>
/// Wraps the given array itself, so it sees the same points as projected.
/// </summary>
sealed class PointCurve : ISampledCurve3d
{
    readonly Vector3d[] vertices;
    public PointCurve(Vector3d[] vertices) { this.vertices = vertices; }
    public int VertexCount => vertices.Length;
    public Vector3d GetVertex(int i) => vertices[i];
}

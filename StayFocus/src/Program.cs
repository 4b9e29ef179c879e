/*
 * Reads the server, data folder, local resolver endpoint and upstream DNS server from environment
 * variables, falling back to defaults, and runs the Service until Ctrl+C.
 */
using System.Net;
using StayFocus;

// Settings, read at start (README).
var server = Environment.GetEnvironmentVariable("STAYFOCUS_SERVER") ?? "https://focus.example";
var data = Environment.GetEnvironmentVariable("STAYFOCUS_DATA")
           ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "StayFocus");
var resolver = IPEndPoint.Parse(Environment.GetEnvironmentVariable("STAYFOCUS_DNS") ?? "127.0.0.1:53");
var upstream = Environment.GetEnvironmentVariable("STAYFOCUS_UPSTREAM") is { } u ? IPEndPoint.Parse(u) : Service.SystemResolver();

using var stop = new CancellationTokenSource();
// Cancelling the event keeps the process alive so RunAsync can wind down.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
await new Service(server, data, resolver, upstream).RunAsync(stop.Token);

/*
 * Test helpers that put a known phone in place, start the app on it and poll until results appear.
 * Fresh calls Phone.Load, which replaces the static Phone.Current and clears the MAUI application,
 * activity and geolocation state, so a later Launch or PageAsync boots the application again on
 * that phone. Every test shares that one static phone and its single main thread, which is why
 * parallel test runs are turned off for the assembly.
 */
using Android.Webkit;
using SQLite;
using StandIn;
using Welberio.SuperApp.Maui.Models;
using Welberio.SuperApp.Maui.Platforms.Android;
using Welberio.SuperApp.Maui.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welberio.SuperApp.Maui.Tests;

static class Harness
{
    public const string Fine = Android.Manifest.Permission.AccessFineLocation;
    public static readonly string[] LocationPermissions = [Android.Manifest.Permission.AccessCoarseLocation, Fine];

    /// <summary>
    /// Read with web JSON defaults, so these camelCase keys bind to Phone's properties; the second
    /// cell has no registered key and so loads as not registered.
    /// </summary>
    public const string Device = """
    {
      "position": { "latitude": -22.9, "longitude": -43.2, "accuracy": 8 },
      "operator": "Vivo", "mccMnc": "72406", "batteryLevel": 0.72,
      "cells": [
        { "type": "LTE", "registered": true, "ci": 1234, "tac": 56, "pci": 101, "earfcn": 1300, "bands": [3],
          "dbm": -95, "rsrp": -95, "rsrq": -11, "rssnr": 12, "cqi": 9, "timingAdvance": 3, "level": 3 },
        { "type": "LTE", "pci": 212, "earfcn": 1300, "dbm": -108, "rsrp": -108, "rsrq": -15, "level": 1 }
      ]
    }
    """;

    public static Phone Fresh(string? json = Device, params string[] granted)
    {
        var phone = Phone.Load(json);
        phone.Granted.UnionWith(granted);
        return phone;
    }

    public static MainActivity Launch() => Phone.Launch<MainApplication, MainActivity>();

    /// <summary>A launch whose consent was refused before: the Passenger page with its bridge, no prompt.</summary>
    public static async Task<WebView> PageAsync()
    {
        ConsentStore.IsGranted = false;
        var page = (WebView)Launch().ContentView!;
        await Phone.SettleAsync();
        return page;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms for about 5 seconds at most, then asserts once more so that a timeout
        // fails the test.
        for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    public static async Task<string> PageValueAsync(WebView page, string expression)
    {
        string? value = null;
        await Until(() => (value = page.RunPageScriptAsync(expression).Result) is not null);
        return value!;
    }

    public static List<NetworkSample> Rows()
    {
        // CreateTable makes the table if it is missing, so an empty list comes back before any
        // sample is stored.
        using var db = new SQLiteConnection(NetScanCollector.CheminBase);
        db.CreateTable<NetworkSample>();
        return db.Table<NetworkSample>().ToList();
    }
}

/*
 * Snapshot of a station's recorder state and its latest order.
 */
using System;

namespace ObriVan.App.Services;

public sealed record StationLiveStatus(
    string StationId,
    StationRecorderStatus Recorder,
    string LastOrder,
    DateTimeOffset? LastOrderAt,
    int TodayCount);

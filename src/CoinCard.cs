/*
 * Holds plain mutable state for a card and its coins, with no logic in either class, so the code
 * that fills and reads them decides what each field means. Strings and collections start empty
 * rather than null, except CardCoin.Trophy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxveVia;

internal sealed class CardData {
    public int Tier;
    public int Apps;
    public int Goals;
    public int Assists;
    public int Seasons;
    public int BestGoals;
    public int BestAssists;
    public int GoalSeasons;
    public int AssistSeasons;
    public int ClubSeasons;
    public bool Keeper;
    public Texture Crest;
    public string LoyalClub = "";
    public List<(string Name,int Id,bool Mine)> Clubs = [];
    /// <summary>
    /// Being a SortedDictionary, enumeration yields entries in ascending key order.
    /// </summary>
    public SortedDictionary<int,(int Apps,int Goals,bool Gone,bool Loan,string Club)> Years = [];
    public List<string> Foils = [];
    public List<CardCoin> Coins = [];
    public List<CardCoin> AllCoins = [];
    public List<string> EarnedFoils = [];
    public int MineSeasons;
    public int MineApps;
    public int MineGoals;
    /// <summary>
    /// Both flags start true, so goals and assists count as known until something clears them.
    /// </summary>
    public bool GoalsKnown = true;
    public bool AssistsKnown = true;
    public List<string> Positions = [];
    public string Position = "";
    public string Tone = "";
    /// <summary>
    /// Starts as a dash rather than empty text.
    /// </summary>
    public string Avg = "–";
}

internal sealed class CardCoin {
    public int Tier;
    public int N;
    public int Value;
    public int Next;
    public int Plaque;
    public int CompId;
    public string Icon = "star";
    /// <summary>
    /// The only string field here without an initializer, so it stays null until set.
    /// </summary>
    public string Trophy;
    public string Label = "";
    public string Key = "";
    public string Name = "";
    public string Detail = "";
    public string Cup = "";
}

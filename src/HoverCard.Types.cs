/*
 * Declares the nested data holders for HoverCard: Data carries a card's text fields plus
 * name/value facts and role fits, and folds them into one comparable Key, while Pre and Settle are
 * mutable records of times, positions and flags for other HoverCard code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    static partial class HoverCard
    {
        sealed partial class Data
        {
            /// <summary>
            /// Every text field starts as an empty string, so a new Data has no null text.
            /// </summary>
            public string Name = "", Club = "", Age = "", Nation = "", Caps = "", Position = "", Value = "", Wage = "", Contract = "", PlayingTime = "", Morale = "",
                          MoraleTone = "", Positives = "", Negatives = "", Ability = "", Potential = "", PosShort = "", PosLong = "", Traits = "", Foot = "";
            public List<(string Name, string Value)> Facts = new List<(string Name, string Value)>();
            public List<(string Name, float Fit)> Roles = new List<(string Name, float Fit)>();

            /// <summary>
            /// Sections split by "#": fields joined by "|", facts as name=value joined by ";", each
            /// role name followed directly by its fit, then Plugin.German; MoraleTone, PosLong and
            /// Foot are left out, so changing only those keeps Key unchanged.
            /// </summary>
            public string Key => string.Join("|", Name, Club, Age, Nation, Caps, Position, Value, Wage, Contract, PlayingTime, Morale, Positives, Negatives,
                                                  Ability, Potential, PosShort, Traits, Attributes)
                               + "#" + string.Join(";", Facts.Select(f => f.Name + "=" + f.Value))
                               + "#" + string.Join(";", Roles.Select(r => r.Name + r.Fit)) + Plugin.German;
        }

        sealed class Pre
        {
            public SI.Bindable.Tooltip.TooltipManipulator M;
            public Tooltip Tip;
            public VisualElement Tpl;
            public float Since;
            public Action Done;
            public string Who;
            public bool Open;
            public float Max = 1.5f;
            public bool Parked;
            public float OpenSince;
        }

        sealed class Settle
        {
            public VisualElement Tpl, Body;
            public float Since;
            public Pre Veil;
            public Vector2 Last, Pin;
            public int Still, FullFrames;
            public float OpenAt;
            public bool Visible, Pinned, Moved, HaveOld, Aimed, Measured;
            public StyleTranslate BodyOld;
            public Translate Ours;
        }
    }
}

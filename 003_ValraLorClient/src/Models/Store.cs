/*
 * Defines a store item model and a snapshot that bundles a money amount, a saving value, the item
 * list and an int-to-int dictionary. Only batchSelected notifies bindings when it changes; the
 * other item fields are plain properties.
 */
using Prism.Mvvm;
using System.Collections.Generic;

namespace ValraLor.Client.Models;

public sealed class Store : BindableBase
{
    private bool batchSelectedValue;

    public int id { get; set; }
    public string name { get; set; } = "";
    public string display { get; set; } = "";
    public decimal price { get; set; } = 1;
    public int ubprice { get; set; }
    public bool vip { get; set; } = false;
    public bool enabled { get; set; } = false;
    public string description { get; set; } = "";
    public int couponNumber { get; set; } = 1;
    public int data { get; set; }
    public int value { get; set; }
    public StoreItemType type { get; set; }
    public int limit { get; set; }
    public int weight { get; set; }
    public bool blindBoxConverted { get; set; }
    public int purchaseMarkupPercent { get; set; }
    public bool batchSelected
    {
        get => batchSelectedValue;
        set => SetProperty(ref batchSelectedValue, value);
    }
}

public sealed class StoreSnapshot
{
    public decimal Money { get; set; }
    public int Saving { get; set; }
    /// <summary>
    /// Both collections start empty, so a new snapshot exposes no null collection unless one is
    /// assigned.
    /// </summary>
    public List<Store> Stores { get; set; } = new();
    public Dictionary<int, int> ExistStore { get; set; } = new();
}

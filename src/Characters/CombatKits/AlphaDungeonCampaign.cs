/*
 * Maps a combined index of 1–50 to an element and a floor, ten floors per element in Wind, Fire,
 * Water, Light, Dark order. Indexes 1–10 go to AlphaWindCampaign; higher ones are checked against
 * ContentSha256 and read from arrays at offset index-11.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Characters.CombatKits{
public static partial class AlphaDungeonCampaign{
public const string ContentSha256=
 "953D074580A6B8C1A8FCE1C3E3391B0E5A9DCFEE070D3747252EB74ED2C0C791";
private static readonly IReadOnlyList<AlphaWindFloor> ElementFloors;
private static readonly string[] ExtraEconomicPins;
public static int Index(string element,int floor){
   if(floor<1||floor>10)
    throw new ArgumentOutOfRangeException("floor");
   // Each element takes a block of ten, so Water floor 3 gives 20+3=23.
   int b=element=="Wind"?0:element=="Fire"?10
     :element=="Water"?20:element=="Light"?30
     :element=="Dark"?40:
      throw new ArgumentException("Unknown element");
   return b+floor;
}
public static string Element(int index){
   if(index<1||index>50)
    throw new ArgumentOutOfRangeException("index");
   return index<=10?"Wind":index<=20?"Fire":index<=30?"Water"
     :index<=40?"Light":"Dark";
}
public static int FloorNumber(int index){
   // Called only to reject out-of-range indexes; for example, 23 gives ((22)%10)+1=3.
   Element(index);
   return((index-1)%10)+1;
}
public static AlphaWindFloor Get(int index,string independentlySelectedPin){
   if(index<=10)
     return AlphaWindCampaign.Get(index,independentlySelectedPin);
   // The pin is compared only above 10, because the Wind path does its own checking.
   if(index>50||independentlySelectedPin!=ContentSha256)
     throw new ArgumentException("Element content pin mismatch");
   return ElementFloors[index-11];
}
public static string EconomicProfile(int index){
   if(index<11||index>50)
    throw new ArgumentOutOfRangeException("index");
   return ExtraEconomicPins[index-11]??
    throw new InvalidOperationException("Element profile pins not generated");
}
public static int IndexForProfile(string pin){
   // A null pin or no match returns 0, which is never a valid result (11–50).
   if(pin==null)return 0;
   for(int i=0;i<ExtraEconomicPins.Length;i++)
    if(pin==ExtraEconomicPins[i])return i+11;
   return 0;
}}}

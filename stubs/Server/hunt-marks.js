// Stand-in for the hunt-tracker site's main script (served by StandInServer at /faloop/main.<hash>.js): the hunt
// marks of stubs/Dalamud/gamedata.json in the minified shape the plug-in reads (id, locale names, rank), and the
// S-rank filter keys by BNpcName id.
export const mobs=[{id:"burfurlur_the_canny",name:{ja:"ブーフールー",en:"Burfurlur the Canny"},rank:"S"},{id:"storsie",name:{en:"Storsie"},rank:"A"},{id:"hulder",name:{en:"Hulder"},rank:"A"},{id:"u_u_u_u",name:{en:"\u00dc-u-\u00fc-u"},rank:"B"},{id:"green_archon",name:{en:"Green Archon"},rank:"B"},{id:"sphatika",name:{en:"Sphatika"},rank:"S"},{id:"narrow_rift",name:{ja:"ナロー＝リフト",en:"Narrow-rift"},rank:"S"},{id:"croque_mitaine",name:{ja:"クロック・ミテーヌ",en:"Croque-Mitaine"},rank:"S"},{id:"skogs_fru",name:{en:"Skogs Fru"},rank:"B"},{id:"croakadile",name:{en:"Croakadile"},rank:"S"}];
export const filters=["sRanks.filters.mob.10617","sRanks.filters.mob.10618","sRanks.filters.mob.10622","sRanks.filters.mob.2957","sRanks.filters.mob.2945"];

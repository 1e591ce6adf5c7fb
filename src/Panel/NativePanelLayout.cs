/*
 * Pure helpers size a panel, convert opacity, wrap text to a measured width and stack labels
 * without overlap. CoreExpirySelection validates and normalizes its dates once in the constructor.
 * Query, Identity and Accept then read that fixed state, including the New York day captured at
 * construction for ZeroDte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GexLevels.Panel {
    public static class NativePanelLayout {
        public static int Clamp(int value, int min, int max) {
            return Math.Max(min, Math.Min(max, value));
        }

        // Percentage is the public Atas setting; convert it to Atas' 0-255 alpha domain.
        public static int Alpha(int percent) {
            // Math.Round on a decimal rounds halves to even, so 50 percent gives 127.5 and then
            // 128, and 100 gives 255.
            return (int)Math.Round(Clamp(percent, 0, 100) * 2.55m);
        }

        // Zero activates the panel's natural width; positive values are user clamped.
        public static int Width(int requested, int natural, int available) {
            // The requested or natural width is clamped to 220-1000 and then capped by the
            // available width: natural 150 with 180 available gives 180.
            return Math.Max(1, Math.Min(Math.Max(1, available), requested == 0 ? Clamp(natural, 220, 1000) : Clamp(requested, 220, 1000)));
        }

        // Zero preserves the complete available price/chart height for level-density fidelity.
        public static int Height(int requested, int available) {
            // An explicit height is clamped to 120-1600 before the same cap by the available
            // height.
            return Math.Max(1, Math.Min(Math.Max(1, available), requested == 0 ? Math.Max(1, available) : Clamp(requested, 120, 1600)));
        }

        // Preserve only blank/user line boundaries while bounding operations by grapheme count.
        public static List<string> Wrap(string text, double width, Func<string,double> measure) {
            List<string> lines=new List<string>();
            width=Math.Max(1,width);
            foreach(var raw in(text??"").Replace("\r","").Split('\n')) {
                var rest=raw;
                if(rest.Length==0) { lines.Add("");continue; }
                while(rest.Length>0) {
                    if(measure(rest)<=width) { lines.Add(rest);break; }
                    var boundaries=StringInfo.ParseCombiningCharacters(rest);
                    // A binary search over text-element counts finds the longest prefix that fits.
                    // Best starts at 1, so an element wider than the line still advances the loop.
                    int low=1, high=boundaries.Length, best=1;
                    while(low<=high) { int mid=low+(high-low)/2;int end=mid==boundaries.Length?rest.Length:boundaries[mid];
                        if(measure(rest.Substring(0,end))<=width) { best=mid;low=mid+1; } else high=mid-1; }
                    int split=best==boundaries.Length?rest.Length:boundaries[best];
                    // Prefer the last space before the split, skipping index 0 so that no line is
                    // empty: "ab cd" with room for four characters gives "ab" and "cd".
                    int space=rest.LastIndexOf(' ',Math.Max(0,split-1),split);
                    if(space>0) split=space;
                    lines.Add(rest.Substring(0,split).TrimEnd());
                    rest=rest.Substring(split).TrimStart();
                }
            }
            return lines;
        }
        // Bounded monotonic compaction preserves readable label order and gaps.
        public static int [] StackLabelTops(IList<int> targets,IList<int> heights,int top,int bottom,int gap) {
            if(targets.Count!=heights.Count) throw new ArgumentException("Label dimensions differ");
            var tops=new int[targets.Count];gap=Math.Max(0,gap);
            // In the forward pass, each label's bottom sits 2 above its target, and the label is
            // pushed down below the previous label plus the gap, which keeps the order.
            for(int i=0;i<tops.Length;i++) tops[i]=Math.Max(i==0?top:tops[i-1]+heights[i-1]+gap,targets[i]-heights[i]-2);
            if(tops.Length>0) {
                // Pull the last label above bottom, then lift the earlier ones to keep the gap:
                // targets 50 and 55, heights 10 and gap 2 give tops 38 and 50.
                int last=tops.Length-1;tops[last]=Math.Min(tops[last],bottom-heights[last]);
                for(int i=last-1;i>=0;i--) tops[i]=Math.Min(tops[i],tops[i+1]-gap-heights[i]);
            }
            return tops;
        }
    }

    public enum CoreExpiryMode { Legacy, Multi, Specific, ZeroDte }
    public sealed class CoreExpirySelection {
        public readonly CoreExpiryMode Mode;public readonly string[]Dates;public readonly string Day;
        public string Name {get{return Mode==CoreExpiryMode.Multi?"multi":Mode==CoreExpiryMode.Specific?"specific":Mode==CoreExpiryMode.ZeroDte?"0dte":"legacy";}}
        public static bool ValidDay(string value) {DateTime parsed;return DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed);}
        public static string NewYorkDay() {var ny=TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,ny).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);}
        public CoreExpirySelection(CoreExpiryMode mode,string csv,string date){
            if(!Enum.IsDefined(typeof(CoreExpiryMode),mode)) throw new ArgumentException("Invalid core expiration mode.");
            Mode=mode;Day=Mode==CoreExpiryMode.ZeroDte?NewYorkDay():"";
            // Only Multi reads csv and only Specific reads date. An empty Specific date or an
            // empty csv entry fails ValidDay and throws.
            var raw=mode==CoreExpiryMode.Multi && !string.IsNullOrWhiteSpace(csv)?csv.Split(',').Select(s=>s.Trim()).ToArray():mode==CoreExpiryMode.Specific?new[]{(date??"").Trim()}:new string[0];
            if(raw.Length>24 || raw.Any(s=>!ValidDay(s)))throw new ArgumentException("Use at most 24 valid YYYY-MM-DD expirations; Specific requires one date.");
            // The 24-date limit applies before duplicates are removed. Ordinal order of yyyy-MM-dd
            // strings is chronological.
            Dates=raw.Distinct(StringComparer.Ordinal).OrderBy(s=>s,StringComparer.Ordinal).ToArray();
        }
        public string Query{get{return Mode==CoreExpiryMode.Legacy?"":"&expiry_mode="+Name+(Mode==CoreExpiryMode.Specific?"&expiry="+Dates[0]:Mode==CoreExpiryMode.Multi && Dates.Length>0?"&expiries="+string.Join(",",Dates):"");}}
        public string Identity{get{return Name+"|"+string.Join(",",Dates)+"|"+Day;}}
        public bool Accept(string mode,IEnumerable<string> selected,IEnumerable<string> top){
            if(Mode==CoreExpiryMode.Legacy)return true;
            var selectedArray=selected==null?new string[0]:selected.ToArray();var expected=top==null?new string[0]:top.ToArray();
            // Null collections become empty, so a missing selection fails here. Top is compared
            // with the selection next, regardless of order.
            if(mode!=Name || selectedArray.Length==0 || selectedArray.Length>24 || selectedArray.Any(s=>!ValidDay(s)) || selectedArray.Distinct().Count()!=selectedArray.Length)return false;
            selectedArray=selectedArray.OrderBy(s=>s,StringComparer.Ordinal).ToArray();expected=expected.OrderBy(s=>s,StringComparer.Ordinal).ToArray();
            if(!selectedArray.SequenceEqual(expected))return false;
            if(Mode==CoreExpiryMode.ZeroDte)return selectedArray.Length==1 && selectedArray[0]==Day;
            // A Multi selection built without dates accepts any valid selection; otherwise the
            // selection must equal the constructed dates exactly.
            return Dates.Length==0||selectedArray.SequenceEqual(Dates);
        }
        /// <summary>
        /// Served and record are compared as strings, so the partial marker appears whenever their
        /// text differs.
        /// </summary>
        public static string Summary(string mode,IEnumerable<string> dates,string served,string record,string captured,string quotes){return "Core "+mode+": "+string.Join(",",dates)+" | captured delayed OI | coverage "+served+"/"+record+(served!=record?" (partial/bounded book)":" (bounded book)")+" | captured ms "+captured+" / quotes ms "+quotes+" | gamma flip / max pain unavailable | no front-book extended complement";}
    }
}

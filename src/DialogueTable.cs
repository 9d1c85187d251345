/*
 * Reads tab-separated dialogue tables into DialogueLine records, one per line key, where each
 * accepted row becomes one speech alternative of its line. Malformed rows are not thrown as
 * exceptions; each problem is added to an error list as a message. Parse also fills a static
 * registry, shared by every table until Clear, which Find reads. A parsed table is then exported
 * as flight scene rows or template rows, attached to runtime templates, or turned into probe
 * scenes. At play time Resolve sorts raw values into numbers and spoken names, and Holds tests one
 * condition token against those numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Veldalix {
/// <summary>Unified semantic dialogue records.</summary>
public sealed class DialogueTable {
  /// <summary>
  /// Filled only by Parse, in first-seen order of line keys.
  /// </summary>
  public readonly List<DialogueLine> Lines = new List<DialogueLine>();
  /// <summary>
  /// Every column Parse copies into a line's fields; each name passes through FieldKey first, so
  /// "speaker" is read as role, "job" as trait and "trait" as persona.
  /// </summary>
  public static readonly string[] Columns = {"id","line","scene","seq","speaker","trigger","channel",
    "on","to","when","prefer","spanish","english","band","type","gender","phase","cause","job",
    "trait","topic","core","beep","body","who","cooldown","priority","registration"};
  /// <summary>
  /// Matches actor tests such as job_a=x or trait_b!=x; group 2 is the actor side, group 3 the
  /// operator and group 4 the value.
  /// </summary>
  static readonly Regex ActorCheck = new Regex(@"^(job|trait)_([ab])(!=|=)([a-z_]+)$");
  /// <summary>
  /// Fields a row may leave blank to inherit them from the first accepted row with the same scene
  /// and body.
  /// </summary>
  static readonly string[] Shared = {"trigger","channel","on","band","severity","phase","cause","trait","persona","topic","core","who","cooldown","priority"};
  /// <summary>
  /// A lower-case slot name, an operator, and an optionally negative decimal literal such as
  /// speed&gt;=10.5 or temp&lt;-3; exponents are not accepted.
  /// </summary>
  static readonly Regex Check = new Regex(@"^([a-z][a-z0-9_]*)(<=|>=|<|>|=)(-?[0-9]+(?:\.[0-9]+)?)$");
  /// <summary>
  /// Static, so it gathers lines from every Parse call, and a later line with the same Id replaces
  /// an earlier one.
  /// </summary>
  static readonly Dictionary<string,DialogueLine> registry = new Dictionary<string,DialogueLine>();
  /// <summary>
  /// The mapping is applied once, so job becomes trait and never goes on to persona.
  /// </summary>
  public static string FieldKey(string key) { return key=="speaker"?"role":(key=="type"?"severity":(key=="job"?"trait":(key=="trait"?"persona":key))); }
  /// <summary>
  /// Names other than the three legacy speakers pass through unchanged, so bad names are caught
  /// later by the role check in Parse.
  /// </summary>
  public static string SpeakerRole(string speaker) { return speaker=="kerbal_a"?"crew":(speaker=="kerbal_b"?"partner":(speaker=="mission_control"?"mc":speaker)); } 
  /// <summary>
  /// Drops the job/trait prefix: job_a=x and trait_a=x both become a=x, and job_b!=x becomes b!=x;
  /// other tokens are returned as given.
  /// </summary>
  static string Condition(string token) { Match m=ActorCheck.Match(token); return m.Success?m.Groups[2].Value+m.Groups[3].Value+m.Groups[4].Value:token; }
  public static DialogueLine Find(string id) { DialogueLine l; return id!=null && registry.TryGetValue(id,out l)?l:null; }
  public static void Clear() { registry.Clear(); }
  /// <summary>
  /// Splits on spaces and drops empty pieces, so runs of spaces are harmless; null gives an empty
  /// array, and tabs are not separators.
  /// </summary>
  public static string[] Tokens(string text) { return (text??string.Empty).Split(new []{' '},StringSplitOptions.RemoveEmptyEntries); }
  /// <summary>
  /// Only the first non-blank, non-comment row is examined, as the header; the table counts as
  /// unified when one of its cells is exactly "trigger".
  /// </summary>
  public static bool IsUnified(IList<string> rows) { if(rows==null) return false; foreach(string line in rows) { if(!string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#")) return Array.IndexOf(line.Split('\t'),"trigger")>=0; } return false; }
  /// <summary>
  /// Situations go to Situations, a= and b= values are appended space-separated to TraitA or
  /// TraitB, and numeric tests become Checks entries of name, operator and value. Tokens matching
  /// none of these, including negated a!= or b!= tests and "any", add nothing.
  /// </summary>
  public static void AddFacts(RuntimeTemplate t, string token) {
    token=Condition(token);
    if(Array.IndexOf(RuntimeLines.Situations,token)>=0) t.Situations.Add(token);
    else if(token.StartsWith("a=")) t.TraitA=t.TraitA==null?token.Substring(2):t.TraitA+" "+token.Substring(2);
    else if(token.StartsWith("b=")) t.TraitB=t.TraitB==null?token.Substring(2):t.TraitB+" "+token.Substring(2);
    else { Match m=Check.Match(token); if(m.Success) t.Checks.Add(new KeyValuePair<string,KeyValuePair<string,double>>(m.Groups[1].Value,new KeyValuePair<string,double>(m.Groups[2].Value,double.Parse(m.Groups[3].Value,CultureInfo.InvariantCulture)))); }
  }
  /// <summary>
  /// Flags and situations need tag_&lt;token&gt; above zero. A test a=x needs job_a_x above zero,
  /// while a!=x needs job_a_x present and exactly zero, so a missing key fails both. For example,
  /// job_b!=x is first converted to b!=x and then looks up job_b_x.
  /// </summary>
  public static bool Holds(string token, Dictionary<string,double> nums) { token=Condition(token);
    if(token=="any") return true;
    double value;
    if(Array.IndexOf(SubtitleSlots.Conditions,token)>=0 || Array.IndexOf(RuntimeLines.Situations,token)>=0) return nums!=null && nums.TryGetValue("tag_"+token,out value) && value>0;
    if(token.StartsWith("a=") || token.StartsWith("b=")) return nums!=null && nums.TryGetValue("job_"+token[0]+"_"+token.Substring(2),out value) && value>0;
    if(token.StartsWith("a!=") || token.StartsWith("b!=")) return nums!=null && nums.TryGetValue("job_"+token[0]+"_"+token.Substring(3),out value) && value==0;
    // An unknown token, a missing slot, or a NaN or infinite value fails the test instead of being
    // compared.
    Match m=Check.Match(token); if(!m.Success || nums==null || !nums.TryGetValue(m.Groups[1].Value,out value) || double.IsNaN(value) || double.IsInfinity(value)) return false;
    // The slot value is rounded per slot before comparing, so "=" compares the rounded value with
    // the literal.
    value=RuntimeLines.Rounded(m.Groups[1].Value,value); double x=double.Parse(m.Groups[3].Value,CultureInfo.InvariantCulture);
    switch(m.Groups[2].Value){case "<":return value<x;case "<=":return value<=x;case ">":return value>x;case ">=":return value>=x;default:return value==x;}
  }
  /// <summary>
  /// job_ values must be trait keys and trait_ values persona keys, bare a=/b= values may be
  /// either, and numeric tests need a known number or mod slot. A bare a!= form is rejected;
  /// negation must use the job_ or trait_ prefix.
  /// </summary>
  static bool ValidCondition(string token) { Match m=ActorCheck.Match(token); if(m.Success) return Array.IndexOf(m.Groups[1].Value=="job"?Persona.TraitKeys:Persona.PersonaKeys,m.Groups[4].Value)>=0;
    if(token=="any" || Array.IndexOf(SubtitleSlots.Conditions,token)>=0 || Array.IndexOf(RuntimeLines.Situations,token)>=0) return true;
    if(Regex.IsMatch(token,"^[ab]=[a-z_]+$")) return Array.IndexOf(Persona.TraitKeys,token.Substring(2))>=0 || Array.IndexOf(Persona.PersonaKeys,token.Substring(2))>=0;
    Match c=Check.Match(token); return c.Success && (Slots.IsNumber(c.Groups[1].Value) || Slots.IsModSlot(c.Groups[1].Value)); }

  /// <summary>
  /// Rows are checked one at a time; a bad row is logged as "where:lineNo: reason" and skipped.
  /// Only a missing required header column aborts, and then an empty table is returned. A second
  /// pass checks seq numbering, computes each line's common conditions and registers the line.
  /// </summary>
  public static DialogueTable Parse(IList<string> rows, string where, List<string> errors) {
    // A null list is replaced locally, so errors are still gathered but the caller cannot read
    // them.
    if(errors==null) errors=new List<string>();
    // Line numbers in messages count the expanded rows.
    rows=DialogueChoices.ExpandRows(rows,where,errors);
    DialogueTable result=new DialogueTable(); var byId=new Dictionary<string,DialogueLine>(); var shared=new Dictionary<string,Dictionary<string,string>>();
    var ids=new HashSet<string>(); Dictionary<string,int> columns=null; int width=0,lineNo=0;
    foreach(var raw in rows) { lineNo++; if(string.IsNullOrWhiteSpace(raw)||raw.TrimStart().StartsWith("#")) continue; string[] f=raw.Split('\t');
      // If the header names speaker or job, every header name goes through FieldKey; a repeated
      // column is reported and its first position kept.
      if(columns==null) { columns=new Dictionary<string,int>(); width=f.Length; bool legacyC=Array.IndexOf(f,"speaker")>=0||Array.IndexOf(f,"job")>=0;for(int i=0;i<f.Length;i++){var column=legacyC?FieldKey(f[i]):f[i];if(columns.ContainsKey(column))errors.Add(where+": duplicate column "+f[i]);else columns[column]=i;}
        foreach(string need in new[]{"id","line","scene","seq","role","trigger","when","spanish","english"}) if(!columns.ContainsKey(need)) { errors.Add(where+": missing "+need); return result; }
        continue; }
      string at=where+":"+lineNo; if(f.Length!=width) { errors.Add(at+": wrong column count"); continue; }
      // Columns missing from the header read as empty strings; cells are trimmed.
      Func<string,string> g=k=>columns.ContainsKey(k)?f[columns[k]].Trim():string.Empty;
      string id=g("id"),key=g("line"),scene=g("scene"); int seq,prefer;
      // The id must be unique within this call and seq a whole number of at least 1; a blank
      // prefer counts as 0.
      if(!PhraseTable.IsKey(id)||!PhraseTable.IsKey(key)||!PhraseTable.IsKey(scene)||!ids.Add(id)||!int.TryParse(g("seq"),out seq)||seq<1||!int.TryParse(g("prefer").Length>0?g("prefer"):"0",out prefer)) { errors.Add(at+": invalid/duplicate identity, sequence or preference"); continue; }
      var values=new Dictionary<string,string>(); foreach(var name in Columns) values[FieldKey(name)]=g(FieldKey(name)); values["role"]=SpeakerRole(values["role"]);
      // Inheritance happens before the defaults below, so a group's first row wins over a default;
      // e.g. a second row of a scene with a blank trigger takes the first row's trigger.
      string group=scene+":"+g("body"); Dictionary<string,string> first; if(shared.TryGetValue(group,out first)) foreach(var name in Shared) if(values[name].Length==0) values[name]=first[name];
      foreach(var name in new[]{"phase","cause","trait","persona","topic","core"}) if(values[name].Length==0) values[name]="any";
      values["phase"]=FlightPhase.Normalize(values["phase"]); if(values["channel"].Length==0) values["channel"]="auto"; if(values["band"].Length==0) values["band"]="calm"; if(values["severity"].Length==0) values["severity"]="chatter"; if(values["gender"].Length==0) values["gender"]="both";
      // Valid triggers are flight.<known event>, probe, or a runtime kind.
      string trigger=values["trigger"]; if(trigger.Length==0 || (!trigger.StartsWith("flight.") && trigger!="probe" && Array.IndexOf(RuntimeLines.Kinds,trigger)<0 || (trigger.StartsWith("flight.") && Array.IndexOf(PhraseTable.Events,trigger.Substring(7))<0))) { errors.Add(at+": unknown trigger "+trigger); continue; }
      // Registration records (meta or registration kinds) skip the speaker and text checks below.
      bool registration=trigger=="meta"||RuntimeLines.IsRegKind(trigger);
      if(Array.IndexOf(new[]{"auto","radio","intercom"},values["channel"])<0 || Array.IndexOf(PhraseTable.Bands,values["band"])<0 || Array.IndexOf(PhraseTable.Severities,values["severity"])<0) { errors.Add(at+": invalid channel or delivery"); continue; }
      if(!registration && ((values["role"]=="mc"&&values["channel"]=="intercom")||(trigger=="chat"&&values["role"]!="crew"&&values["role"]!="partner"))) { errors.Add(at+": speaker is incompatible with this channel/trigger"); continue; }
      if(!registration && Array.IndexOf(new[]{"crew","partner","mc","probe"},values["role"])<0) { errors.Add(at+": invalid speaker"); continue; }
      if(g("spanish").Contains("|") || g("english").Contains("|") || g("when").Contains("|")) { errors.Add(at+": one alternative per row; pipe-separated alternatives are not supported"); continue; }
      // Each {name} placeholder must be a reserved slot, and braces left after removing
      // well-formed placeholders count as malformed, e.g. "{Alt}" or a lone "}". Every problem
      // found from here through the condition check is reported before the row is dropped.
      bool ok=true; var variables=new List<HashSet<string>>(); foreach(string text in new[]{g("spanish"),g("english")}) { var used=new HashSet<string>(); foreach(Match m in Regex.Matches(text,@"\{([a-z][a-z0-9_]*)\}")) { string name=m.Groups[1].Value; used.Add(name); if(!Slots.IsReserved(name)) { errors.Add(at+": unknown variable "+name); ok=false; } } if(Regex.Replace(text,@"\{([a-z][a-z0-9_]*)\}",string.Empty).IndexOfAny(new[]{'{','}'})>=0) { errors.Add(at+": malformed variable"); ok=false; } variables.Add(used); }
      // Probe rows are exempt because they carry no Spanish text.
      if(values["role"]!="probe" && !variables[0].SetEquals(variables[1])) { errors.Add(at+": spoken/subtitle variables disagree"); ok=false; }
      foreach(string token in Tokens(g("when"))) if(!ValidCondition(token)) { errors.Add(at+": invalid condition "+token); ok=false; }
      if(!ok) continue;
      if(!registration && (g("english").Length==0 || (values["role"]!="probe"&&g("spanish").Length==0))) { errors.Add(at+": missing spoken text or subtitle"); continue; }
      // Probe rows must have empty Spanish and a beep from ProbeCores.Moods.
      if(values["role"]=="probe" && (g("spanish").Length>0 || Array.IndexOf(ProbeCores.Moods,values["beep"])<0)) { errors.Add(at+": invalid beep row"); continue; }
      // The first row for a key creates the line; later rows only add alternatives and must match
      // it on every listed field, which excludes id, texts, conditions and preference.
      DialogueLine line; if(!byId.TryGetValue(key,out line)) { line=new DialogueLine(); foreach(var p in values) line.Fields[p.Key]=p.Value; byId[key]=line; result.Lines.Add(line); }
      else { foreach(string name in new[]{"scene","seq","role","trigger","channel","on","to","band","severity","gender","phase","cause","trait","persona","topic","core","beep","body","who","cooldown","priority","registration"}) if(line.Get(name)!=values[name]) { errors.Add(at+": alternatives disagree on "+name); ok=false; } if(!ok)continue; }
      line.Alternatives.Add(new DialogueAlternative{Id=id,Spanish=g("spanish"),English=g("english"),When=g("when"),Prefer=prefer});
      // Recorded only after every check passed, so a rejected row never becomes the group's
      // inheritance source.
      if(!shared.ContainsKey(group)) shared[group]=values;
    }
    var seqs=new HashSet<string>(); var byTrigger=new Dictionary<string,List<int>>();
    // A line's identity is trigger, scene, body and seq; a repeated identity is reported.
    foreach(var line in result.Lines) { string trig=line.Get("trigger")+":"+line.Get("scene")+":"+line.Get("body"),identity=trig+":"+line.Get("seq");
      if(!seqs.Add(identity)) errors.Add(where+": multiple line identities at "+identity);
      if(!line.Flight) { List<int> values; if(!byTrigger.TryGetValue(trig,out values)) byTrigger[trig]=values=new List<int>(); values.Add(int.Parse(line.Get("seq"))); }
      if(line.Alternatives.Count==0) continue;
      // Common starts as the first alternative's tokens and is narrowed to those present in every
      // alternative.
      foreach(string token in Tokens(line.Alternatives[0].When)) line.Common.Add(token);
      foreach(var alt in line.Alternatives) line.Common.IntersectWith(Tokens(alt.When));
      var sit=new HashSet<string>(); foreach(string token in Tokens(line.Alternatives[0].When)) if(Array.IndexOf(RuntimeLines.Situations,token)>=0) sit.Add(token);
      // If alternatives list different situations, all situation tokens leave Common: "orbit
      // landed" and "orbit" intersect to {orbit}, which is then removed.
      foreach(var alt in line.Alternatives) { var mine=new HashSet<string>(); foreach(string token in Tokens(alt.When)) if(Array.IndexOf(RuntimeLines.Situations,token)>=0) mine.Add(token); if(!sit.SetEquals(mine)) { foreach(string token in RuntimeLines.Situations) line.Common.Remove(token); break; } }
      // Reported, but the line is still registered below.
      if((line.Get("trigger")=="meta"||RuntimeLines.IsRegKind(line.Get("trigger"))) && line.Alternatives.Count!=1) errors.Add(where+": registration/settings records cannot have speech alternatives");
      registry[line.Id]=line; }
    // After sorting, seqs must read 1, 2, 3 and so on: {1,2,4} fails at the third entry and {1,1}
    // at the second.
    foreach(var p in byTrigger) { p.Value.Sort(); for(int i=0;i<p.Value.Count;i++) if(p.Value[i]!=i+1) { errors.Add(where+": seq must be consecutive from 1 in "+p.Key); break; } }
    return result;
  }
  /// <summary>
  /// Only values that parse with the invariant culture and belong to number or mod slots or
  /// tag_/job_ keys become numbers; every other value, numeric or not, becomes a name. Entries of
  /// per are always names, and each tag sets tag_&lt;tag&gt; to 1, replacing any value of that key.
  /// </summary>
  public static List<int> Resolve(DialogueLine line, IDictionary<string,string> values, IDictionary<string,string> per,
      IDictionary<string,string[]> spokenNames, ICollection<string> tags, out Dictionary<string,double> nums, out Dictionary<string,string[]> names) {
    nums=new Dictionary<string,double>(); names=new Dictionary<string,string[]>();
    if(values!=null) foreach(var p in values) { double number; if(double.TryParse(p.Value,NumberStyles.Float,CultureInfo.InvariantCulture,out number) && (Slots.IsNumber(p.Key)||Slots.IsModSlot(p.Key)||p.Key.StartsWith("tag_")||p.Key.StartsWith("job_"))) nums[p.Key]=number; else PutName(names,spokenNames,p.Key,p.Value); }
    if(per!=null) foreach(var p in per) PutName(names,null,p.Key,p.Value);
    if(tags!=null) foreach(string tag in tags) nums["tag_"+tag]=1;
    return line.Matching(nums,names);
  }
  /// <summary>
  /// Stores a spoken and written pair. A pair from spokenNames is reused when its written form
  /// equals the value; otherwise body, here and home get a body reading with a leading "the "
  /// removed, and other keys are cleaned and respelled.
  /// </summary>
  static void PutName(Dictionary<string,string[]> names, IDictionary<string,string[]> spokenNames, string key, string value) {
    if(string.IsNullOrEmpty(value)) return;
    string[] existing; if(spokenNames!=null && spokenNames.TryGetValue(key,out existing) && existing.Length>1 && existing[1]==value) { names[key]=existing; return; }
    string spoken=(key=="body"||key=="here"||key=="home")?RuntimeLines.BodySpoken(value.StartsWith("the ")?value.Substring(4):value):RuntimeSpeech.Respell(RuntimeLines.CleanName(value));
    names[key]=new[]{spoken,value};
  }
  /// <summary>
  /// Only flight lines are exported, from their first alternative. The spanish column replaces each
  /// {...} placeholder with the literal "valor", while spanish_rt keeps the original; probe rows
  /// leave both empty.
  /// </summary>
  public List<string> SceneRows() {
    var rows=new List<string>(); rows.Add("clip_key\tevent\tseverity\tband\trole\tscene\tseq\tgender\tphase\tcause\ttrait\tpersona\ttopic\tcore\tbeep\tspanish\tenglish\tspanish_rt\tbody\truntime\tdialogue");
    foreach(DialogueLine l in Lines) { if(!l.Flight) continue; DialogueAlternative first=l.Alternatives[0];
      rows.Add(string.Join("\t",new[]{l.Id,l.Event,l.Get("severity"),l.Get("band"),l.LegacyRole,l.Get("scene"),l.Get("seq"),l.Get("gender"),l.Get("phase"),l.Get("cause"),l.Get("trait"),l.Get("persona"),l.Get("topic"),l.Get("core"),l.Get("beep"),l.LegacyRole=="probe"?string.Empty:Regex.Replace(first.Spanish,@"\{[^}]+\}","valor"),first.English,l.LegacyRole=="probe"?string.Empty:first.Spanish,l.Get("body"),"1",l.Id})); }
    return rows;
  }
  /// <summary>
  /// Exports lines that are neither flight nor probe, using the first alternative's text.
  /// </summary>
  public List<string> TemplateRows() {
    var rows=new List<string>(); rows.Add("id\tkind\ton\tto\twho\tcooldown\tpriority\twhen\tspanish\tenglish\tscene\tseq\trole");
    foreach(DialogueLine l in Lines) {
      if(l.Flight || l.Probe) continue; List<string> conditions=new List<string>();
      // Actor tests from Common are kept only when positive and the trigger is chat, or
      // science_talk with an a= test; other tokens stay unless they are subtitle conditions that
      // are not situations.
      foreach(string token in l.Common) if(ActorCheck.IsMatch(token)) { string converted=Condition(token); if(converted.IndexOf("!=",StringComparison.Ordinal)<0 && (l.Get("trigger")=="chat"||(l.Get("trigger")=="science_talk"&&converted.StartsWith("a=")))) conditions.Add(converted); } else if(Array.IndexOf(SubtitleSlots.Conditions,token)<0 || Array.IndexOf(RuntimeLines.Situations,token)>=0) conditions.Add(token);
      bool chat=l.Get("trigger")=="chat"||l.Get("trigger")=="science_talk",first=l.Get("seq")=="1";
      // For science_talk, who is mc only on the first line when mc speaks it; otherwise it is
      // blank.
      string who=l.Get("who"); if(l.Get("trigger")=="science_talk") who=first&&l.Get("role")=="mc"?"mc":string.Empty;
      // Follow-up chat and science_talk lines lose their conditions and on value, so only a
      // scene's first line gates it.
      if(chat && !first) conditions.Clear();
      // Added after the clearing, so the registration condition survives on follow-up lines.
      if(l.Get("registration").Length>0) conditions.Add("id="+l.Get("registration"));
      DialogueAlternative first1=l.Alternatives[0];
      rows.Add(string.Join("\t",new[]{l.Id,l.Get("trigger"),chat&&!first?string.Empty:l.Get("on"),l.Get("to"),who,l.Get("cooldown"),
        l.Get("priority"),string.Join(" ",conditions.ToArray()),first1.Spanish,first1.English,chat?l.Get("scene"):string.Empty,chat?l.Get("seq"):string.Empty,l.Get("role")})); }
    return rows;
  }
  /// <summary>
  /// Templates before start, and templates whose id matches no line, are left untouched. A matched
  /// template's versions are replaced with one Spanish/English pair per alternative.
  /// </summary>
  public void Attach(IList<RuntimeTemplate> templates, int start) {
    // If ids repeat, the last line wins.
    var byId=new Dictionary<string,DialogueLine>(); foreach(var l in Lines) byId[l.Id]=l;
    for(int i=start;i<templates.Count;i++) { DialogueLine line; if(!byId.TryGetValue(templates[i].Id,out line)) continue; RuntimeTemplate t=templates[i]; t.Dialogue=line; t.Role=line.Get("role"); t.Versions.Clear(); foreach(var alt in line.Alternatives) t.Versions.Add(new[]{alt.Spanish,alt.English}); }
  }
  /// <summary>
  /// Lines are sorted by seq within each scene. The lowest-seq line is the visited line, and the
  /// first line whose role is not probe is the report, whose event template becomes the base.
  /// Scenes without a report are skipped.
  /// </summary>
  public ProbeRuntimeTable ProbeScenes() {
    var result=new ProbeRuntimeTable(); var groups=new Dictionary<string,List<DialogueLine>>();
    foreach(var l in Lines) if(l.Probe) { List<DialogueLine> g; if(!groups.TryGetValue(l.Get("scene"),out g)) groups[l.Get("scene")]=g=new List<DialogueLine>(); g.Add(l); }
    foreach(var g in groups.Values) { g.Sort(delegate(DialogueLine a,DialogueLine b){return int.Parse(a.Get("seq")).CompareTo(int.Parse(b.Get("seq")));});
      DialogueLine visited=g[0], report=g.Find(delegate(DialogueLine value){return value.LegacyRole!="probe";}); if(report==null) continue;
      // When the report is a different line, the visited line's common conditions are added as
      // facts.
      RuntimeTemplate t=report.Template("event"); t.Id=visited.Get("scene"); if(report!=visited) foreach(string token in visited.Common) AddFacts(t,token);
      t.ProbeBand=visited.Get("band"); t.ProbePhase=visited.Get("phase"); t.ProbeLines=new List<ProbeRuntimeLine>();
      foreach(string token in Tokens(visited.Get("on"))) t.On.Add(token);
      // A core other than any becomes the check x_core_<core> = 1.
      if(visited.Get("core")!="any") t.Checks.Add(new KeyValuePair<string,KeyValuePair<string,double>>("x_core_"+visited.Get("core"),new KeyValuePair<string,double>("=",1)));
      // Every line of the scene, visited and report included, is added in seq order with its first
      // alternative's text.
      foreach(DialogueLine l in g) t.ProbeLines.Add(new ProbeRuntimeLine{Role=l.LegacyRole,Mood=l.Get("beep"),English=l.Alternatives[0].English,Spanish=l.Alternatives[0].Spanish,Speech=l.Template("report")});
      result.Templates.Add(t); }
    return result;
  }
}
}

/*
 * Reads text from an image file with the macOS Vision framework, talking to the Objective-C
 * runtime directly through objc_msgSend. Recognize builds a text request, sets its languages, runs
 * it on a handler built from the file path, and passes the observations to Lines, which turns each
 * one's top candidate into an OcrLine with per-word boxes. Each call runs inside an autorelease
 * pool that is drained in finally, where objects made with alloc/init or CFStringCreate are also
 * released. Availability and the language list are each worked out once, lazily, and shared by all
 * instances.
 */
using System.Collections.Generic;
using System.Runtime;using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace Pelritor.Engines.Ocr;[SupportedOSPlatform("macos")]internal sealed unsafe class AppleVision:ITextRecognizer{
readonly struct NSRange{public readonly nuint Location;public readonly nuint Length;public NSRange(nuint location,nuint length){Location=location;Length=length;}}
struct CGRect{public double X,Y,Width,Height;}
const string Vision="/System/Library/Frameworks/Vision.framework/Vision";
const string CoreFoundation="/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
const string ObjC="/usr/lib/libobjc.A.dylib";
const uint Utf8=0x08000100;
const nint Accurate=0;
/// <summary>
/// Both checks must pass: the framework has to load, and the runtime must then resolve the request
/// class to a non-zero pointer.
/// </summary>
static readonly Lazy<bool>Loaded=new(()=>NativeLibrary.TryLoad(Vision,out _)&&(nuint)objc_getClass("VNRecognizeTextRequest")>0);
static readonly Lazy<IReadOnlyCollection<string>>Supported=new(ReadLanguages);

public bool IsAvailable=>Loaded.Value;
/// <summary>
/// When the framework is missing this returns empty, so ReadLanguages never runs without it.
/// </summary>
public IReadOnlyCollection<string>Languages=>IsAvailable?Supported.Value:Array.Empty<string>();

public IReadOnlyList<OcrLine>Recognize(string picture,IReadOnlyList<string>languages,CancellationToken cancellationToken){
if(!IsAvailable)throw new PlatformNotSupportedException("Apple Vision text recognition is not available.");
// The pool and path exist before the try, so finally can release them; request and handler start
// at zero, so finally skips them if setup throws early.
var pool=New("NSAutoreleasePool");nint request=0,handler=0,path=CFStringCreateWithCString(0,picture,Utf8);
try{
request=NewRequest();
SendVoid(request,Sel("setUsesLanguageCorrection:"),1);
var array=Send(objc_getClass("NSMutableArray"),Sel("array"));
// Each language string is released right after being added, since the array keeps its own
// reference.
foreach(string code in languages){var text=CFStringCreateWithCString(0,code,Utf8);Send(array,Sel("addObject:"),text);CFRelease(text);}
Send(request,Sel("setRecognitionLanguages:"),array);
var url=Send(objc_getClass("NSURL"),Sel("fileURLWithPath:"),path);
var options=Send(objc_getClass("NSDictionary"),Sel("dictionary"));
handler=Send(Send(objc_getClass("VNImageRequestHandler"),Sel("alloc")),Sel("initWithURL:options:"),url,options);
var requests=Send(objc_getClass("NSArray"),Sel("arrayWithObject:"),request);
bool performed;nint error;
// While perform blocks, cancellation sends cancel to the request. Disposing the registration once
// perform returns keeps a late cancel from reaching a request that finally has released.
using(cancellationToken.Register(()=>Send(request,Sel("cancel"))))performed=Perform(handler,Sel("performRequests:error:"),requests,out error);
// A cancelled read throws even if perform succeeded, so partial results are never returned.
cancellationToken.ThrowIfCancellationRequested();
// Describe can return null; Trim then drops the trailing space.
if(!performed)throw new InvalidOperationException(("Apple Vision couldn't read the picture. "+Describe(error)).Trim());
return Lines(Send(request,Sel("results")));
}finally{
if(handler!=0)Send(handler,Sel("release"));if(request!=0)Send(request,Sel("release"));
if(path!=0)CFRelease(path);Send(pool,Sel("drain"));
}}

static List<OcrLine>Lines(nint observations){
var lines=new List<OcrLine>();
// A null results array yields an empty list.
long count=observations==0?0:(long)Send(observations,Sel("count"));
for(long i=0;i<count;i++){
var observation=Send(observations,Sel("objectAtIndex:"),(nint)i);
var candidates=Send(observation,Sel("topCandidates:"),1);
// Observations with no candidate or blank text are skipped, so there can be fewer lines than
// observations.
if(candidates==0||Send(candidates,Sel("count"))==0)continue;
var candidate=Send(candidates,Sel("objectAtIndex:"),0);
string? text=ToText(Send(candidate,Sel("string")));
if(string.IsNullOrWhiteSpace(text))continue;
var rect=Rect(observation,Sel("boundingBox"));
// Estimate uses the same word ranges as the loop below, so index j matches line.Words[j]. For "ab
// cd" with width 5, the ranges are (0,2) and (3,2); if the second box lookup fails, that word
// falls back to left+3, width 2.
var line=OcrLine.Estimate(text,rect.X,rect.Y,rect.Width,rect.Height);
var words=new List<OcrWord>();
var ranges=OcrLine.WordRanges(text);
for(int j=0;j<ranges.Count;j++){
var(start,length)=ranges[j];
nint box=SendRange(candidate,Sel("boundingBoxForRange:error:"),new NSRange((nuint)start,(nuint)length),out _);
if(box==0){words.Add(line.Words[j]);continue;}
var wordRect=Rect(box,Sel("boundingBox"));
// Only X and Width come from the word box; the vertical extent stays the line's.
words.Add(new OcrWord(text.Substring(start,length),wordRect.X,wordRect.Width));
}
lines.Add(new OcrLine(rect.X,rect.Y,rect.Width,rect.Height,words));
}
return lines;}

static nint NewRequest(){
nint type=objc_getClass("VNRecognizeTextRequest");
nint request=Send(Send(type,Sel("alloc")),Sel("init"));
Send(request,Sel("setRecognitionLevel:"),Accurate);
nint revisions=Send(type,Sel("supportedRevisions"));
// The newest supported revision is chosen; lastIndex equals nint.MaxValue (NSNotFound) when the
// set is empty, and the default revision is then kept.
if(revisions!=0){var last=Send(revisions,Sel("lastIndex"));if(last!=nint.MaxValue)Send(request,Sel("setRevision:"),last);}
return request;}

static IReadOnlyCollection<string>ReadLanguages(){
var pool=New("NSAutoreleasePool");var request=NewRequest();
try{
var codes=SendWithError(request,Sel("supportedRecognitionLanguagesAndReturnError:"),out _);
// Both failure and an empty list fall back to the fixed list.
if(codes==0)return VisionLanguages.Fallback;
var list=new List<string>();
long count=(long)Send(codes,Sel("count"));
for(long i=0;i<count;i++){string? code=ToText(Send(codes,Sel("objectAtIndex:"),(nint)i));if(code is{Length:>0})list.Add(code);}
return list.Count>0?list:VisionLanguages.Fallback;
}finally{Send(request,Sel("release"));Send(pool,Sel("drain"));}}

static string? Describe(nint error)=>error==0?null:ToText(Send(error,Sel("localizedDescription")));
/// <summary>
/// The UTF8String buffer belongs to the NSString, so it is copied to a managed string at once.
/// </summary>
static string? ToText(nint nsString)=>nsString==0?null:Marshal.PtrToStringUTF8(Send(nsString,Sel("UTF8String")));

static nint New(string type)=>Send(Send(objc_getClass(type),Sel("alloc")),Sel("init"));
static nint Sel(string name)=>sel_registerName(name);
static CGRect Rect(nint receiver,nint selector){
// On x64 a CGRect is returned through objc_msgSend_stret; on other architectures plain
// objc_msgSend returns it directly.
if(RuntimeInformation.ProcessArchitecture!=Architecture.X64)return SendRect(receiver,selector);
SendRectStret(out var rect,receiver,selector);return rect;}

[DllImport(CoreFoundation,EntryPoint="CFStringCreateWithCString")]
static extern nint CFStringCreateWithCString(nint allocator,[MarshalAs(UnmanagedType.LPUTF8Str)]string value,uint encoding);
[DllImport(CoreFoundation,EntryPoint="CFRelease")]static extern void CFRelease(nint value);
[DllImport(ObjC,EntryPoint="objc_getClass")]static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)]string name);
[DllImport(ObjC,EntryPoint="sel_registerName")]static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)]string name);
/// <summary>
/// Each overload binds the same entry point with the argument types its selectors expect.
/// </summary>
[DllImport(ObjC,EntryPoint="objc_msgSend")]static extern nint Send(nint receiver,nint selector);
[DllImport(ObjC,EntryPoint="objc_msgSend")]static extern nint Send(nint receiver,nint selector,nint argument);
[DllImport(ObjC,EntryPoint="objc_msgSend")]static extern nint Send(nint receiver,nint selector,nint first,nint second);
[DllImport(ObjC,EntryPoint="objc_msgSend")]static extern void SendVoid(nint receiver,nint selector,byte value);
[DllImport(ObjC,EntryPoint="objc_msgSend")]static extern nint SendWithError(nint receiver,nint selector,out nint error);
[DllImport(ObjC,EntryPoint="objc_msgSend")]static extern nint SendRange(nint receiver,nint selector,NSRange range,out nint error);
[DllImport(ObjC,EntryPoint="objc_msgSend")][return:MarshalAs(UnmanagedType.I1)]
static extern bool Perform(nint receiver,nint selector,nint requests,out nint error);
[DllImport(ObjC,EntryPoint="objc_msgSend")]static extern CGRect SendRect(nint receiver,nint selector);
[DllImport(ObjC,EntryPoint="objc_msgSend_stret")]static extern void SendRectStret(out CGRect result,nint receiver,nint selector);
}

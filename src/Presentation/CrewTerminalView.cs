/*
 * Builds a team's physical terminal in the scene at runtime, with cube primitives for the monitor
 * and a world-space canvas on the screen carrying a status line, phase countdown bar, message
 * area, multiline input field, scrollable reading area, two action buttons, a back button and a
 * ballot view. Build must run first, and only its first call does any work. After it, screen
 * methods such as Idle, Editor, ReadOnly, Ballot and Waiting choose which widgets show and rebind
 * the two buttons through Buttons. Clicks and Enter become events for outside code to handle, and
 * every material created here is destroyed with the component.
 */
using System;
using System.Collections.Generic;
using CyneDex.Online;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace CyneDex.Presentation {
public sealed class CrewTerminalView : MonoBehaviour {
    Transform screen;
    GameObject readingArea;
    CanvasGroup interaction;
    Font font;
    Text status,message,firstCaption,secondCaption;
    InputField field;
    Button first,second,close;
    /// <summary>
    /// Delegates run by the primary and secondary buttons. Buttons replaces them on each screen
    /// change, so the click listeners added once in Build never need rebinding.
    /// </summary>
    Action firstAction,secondAction;
    /// <summary>
    /// editing is true only while the question or answer editor is shown. online changes labels and
    /// the question length limit, and hides the back button.
    /// </summary>
    bool editing,online;
    CrewBallotView ballot;
    Text answerText;
    ScrollRect answerScroll;
    Text scoreLabel;
    GameObject monitorBody,screenGlass;
    Text phaseTimerLabel;
    Image phaseTimerTrack,phaseTimerFill;
    /// <summary>
    /// Every material made by Mat is kept here so OnDestroy can destroy it.
    /// </summary>
    readonly List<Material> materials=new List<Material>();
    public Transform Screen => screen;
    public event Action OpenRequested,SubmitRequested,HumanRequested,AIRequested,CloseRequested;
    public string TeamName{get;private set;}
    /// <summary>
    /// Reads the input field directly, so it is valid only after Build.
    /// </summary>
    public string Draft => field.text;
    /// <summary>
    /// Setting text fires onValueChanged, which in editor mode re-enables the primary button for
    /// non-blank text. The field is then left unfocused.
    /// </summary>
    internal void PreviewDraft(string text){field.text=text;field.DeactivateInputField();}
    public bool IsTyping => field!=null && field.isFocused;
    internal event Action<VoteChoice[]> BallotRequested;
    /// <summary>
    /// A second call returns at once, keeping the first team and mode. Team 0 gets the blue names
    /// and the near side; any other value gets the red names and the far side. audio may be null
    /// because every click sound goes through a null-conditional call.
    /// </summary>
    public void Build(Camera camera,int team,bool online=false,ShipAudioDirector audio=null) {
        if(screen!=null)return;
        this.online=online;
        var shell=Mat(new Color(.13f,.21f,.28f));var darkGlass=Mat(new Color(.012f,.04f,.065f),false);var accent=Mat(CrewUiTheme.Accent,true);
        var root=new GameObject("Crew Link - physical terminal").transform;root.SetParent(transform,false);
        TeamName=online ? (team==0?"BLUE":"RED") : (team==0?"ECHIPA A":"ECHIPA B");
        root.name="Terminal "+TeamName;
        // Mirrors the two terminals across the origin on z, with the screen tilted back 10
        // degrees.
        root.position=new Vector3(0,1.13f,team==0?-.88f:.88f);root.rotation=Quaternion.Euler(-10,team==0?180:0,0);
        Part("Foot",root,new Vector3(0,.04f,-.02f),new Vector3(.65f,.08f,.4f),shell);
        Part("Stand",root,new Vector3(0,.2f,-.05f),new Vector3(.12f,.34f,.12f),shell);
        monitorBody=Part("Monitor body",root,new Vector3(0,.56f,0),new Vector3(1.17f,.82f,.12f),shell);
        screenGlass=Part("Screen glass",root,new Vector3(0,.58f,.071f),new Vector3(1.04f,.65f,.025f),darkGlass);
        Part("Status light",root,new Vector3(0,.22f,.08f),new Vector3(.55f,.025f,.025f),accent);
        // The glass centre sits at z .071 with depth .025, so its front face is at .0835. The
        // screen anchor at .091 puts the canvas about 7.5 mm in front of the glass.
        screen=new GameObject("Screen focus").transform;screen.SetParent(root,false);screen.localPosition=new Vector3(0,.58f,.091f);
        // Adds an EventSystem with the Input System UI module only when none exists, so the canvas
        // can receive input without creating a second system.
        if(EventSystem.current==null){var system=new GameObject("Terminal input",typeof(EventSystem),typeof(InputSystemUIInputModule));system.transform.SetParent(transform,false);system.GetComponent<InputSystemUIInputModule>().AssignDefaultActions();}
        font=CrewUiTheme.BodyFont;
        var canvas=new GameObject("World screen",typeof(RectTransform),typeof(Canvas),typeof(GraphicRaycaster));
        // At scale .0011 the 900 by 560 canvas spans about .99 by .62 m, just inside the 1.04 by
        // .65 m glass.
        canvas.transform.SetParent(screen,false);canvas.transform.localRotation=Quaternion.Euler(0,180,0);canvas.transform.localScale=Vector3.one*.0011f;
        var rect=canvas.GetComponent<RectTransform>();rect.sizeDelta=new Vector2(900,560);
        // This single CanvasGroup gates interaction and alpha for the whole screen. LockInput,
        // SetOnlinePending and SetPresentationOpacity all work through it.
        interaction=canvas.AddComponent<CanvasGroup>();
        var background=canvas.AddComponent<Image>();CrewUiTheme.Image(background,"panel");background.raycastTarget=false;
        var screenCanvas=canvas.GetComponent<Canvas>();screenCanvas.renderMode=RenderMode.WorldSpace;screenCanvas.worldCamera=camera;
        Label("Brand",rect,new Rect(30,14,700,48),team==0?"ECHIPA ALBASTRĂ":"ECHIPA ROȘIE",32);
        status=Label("Status",rect,new Rect(30,70,550,32),"",23);
        phaseTimerLabel=Label("Phase countdown",rect,new Rect(580,70,290,32),"",21);
        phaseTimerLabel.alignment=TextAnchor.MiddleRight;
        phaseTimerTrack=Box("Phase progress track",rect,new Rect(30,104,840,7)).gameObject.AddComponent<Image>();
        CrewUiTheme.Image(phaseTimerTrack,"progress-track");phaseTimerTrack.raycastTarget=false;
        phaseTimerFill=Box("Phase progress fill",phaseTimerTrack.transform,new Rect(0,0,840,7)).gameObject.AddComponent<Image>();
        CrewUiTheme.Image(phaseTimerFill,"progress-fill");phaseTimerFill.raycastTarget=false;
        // Shares its top edge with the scroll viewport that BuildScroll adds. Editor shows this
        // label, and ReadOnly shows the viewport in its place.
        message=Label("Message",rect,new Rect(30,116,840,112),"",25);
        message.resizeTextForBestFit=true;message.resizeTextMinSize=18;message.resizeTextMaxSize=25;
        var fieldBox=Box("Typing surface",rect,new Rect(30,230,840,188));var fieldImage=fieldBox.gameObject.AddComponent<Image>();CrewUiTheme.Image(fieldImage,"input");
        field=fieldBox.gameObject.AddComponent<InputField>();field.targetGraphic=fieldImage;
        field.textComponent=Label("Text",fieldBox,new Rect(16,12,808,160),"",27);
        var hint=Label("Hint",fieldBox,new Rect(16,12,808,160),"Scrie aici...",27);hint.color=CrewUiTheme.Muted;field.placeholder=hint;
        field.lineType=InputField.LineType.MultiLineNewline;
        // MultiLineNewline turns every Enter into a newline and keeps editing, so the newline of an
        // Enter pressed without Shift is dropped here and editing ends, which fires onEndEdit.
        field.onValidateInput=(text,index,added)=>{
            if(added!='\n' || !PlainEnter())return added;
            field.DeactivateInputField();return '\0';
        };
        // Enter submits and Shift+Enter keeps its newline. onEndEdit also fires on focus loss, so
        // submission needs Enter pressed this exact frame, the editor active, every layer
        // interactable and non-blank text.
        field.onEndEdit.AddListener(_=>{
            if(!PlainEnter())return;
            if(editing && interaction.interactable && field.interactable && first.interactable && !string.IsNullOrWhiteSpace(field.text))first.onClick.Invoke();
        });
        field.customCaretColor=true;field.caretColor=CrewUiTheme.Accent;
        // Only in editor mode: whitespace-only text such as "   " keeps the primary button
        // disabled.
        field.onValueChanged.AddListener(_=>{if(editing)first.interactable=!string.IsNullOrWhiteSpace(field.text);});
        first=MakeButton("Primary",rect,new Rect(30,446,400,64),out firstCaption);
        second=MakeButton("Secondary",rect,new Rect(450,446,420,64),out secondCaption);
        // The sound listener is added before the delegate listener, so the click plays even when
        // no action is bound.
        first.onClick.AddListener(()=>audio?.GameClick());first.onClick.AddListener(()=>firstAction?.Invoke());
        second.onClick.AddListener(()=>audio?.GameClick());second.onClick.AddListener(()=>secondAction?.Invoke());
        Text closeCaption;close=MakeButton("Back",rect,new Rect(760,16,110,48),out closeCaption);closeCaption.text="INAPOI";closeCaption.fontSize=18;
        close.onClick.AddListener(()=>audio?.GameClick());close.onClick.AddListener(()=>CloseRequested?.Invoke());
        Label("Footer",rect,new Rect(30,524,830,28),online?"LEGĂTURĂ DE ECHIPĂ":"SIMULARE LOCALĂ",17);
        scoreLabel=Label("Score",rect,new Rect(435,524,430,28),"",19);scoreLabel.alignment=TextAnchor.MiddleRight;
        BuildScroll(rect);
        ballot=new GameObject("Ballot viewport",typeof(RectTransform)).AddComponent<CrewBallotView>();
        // Keeps the primary button enabled only when the ballot is complete, with the ballot's
        // progress text as its caption.
        ballot.Build(rect,font);ballot.Changed+=()=>{first.interactable=ballot.Complete;firstCaption.text=ballot.Progress;};
        // Ends the build on the ready screen.
        Idle();
    }
    /// <summary>
    /// The viewport covers 840 by 300 at the message's position and clips its content with
    /// RectMask2D. answerText is the scroll content, and ReadOnly grows its height. The scrollbar
    /// at x 812 starts right of the text, which ends at x 794.
    /// </summary>
    void BuildScroll(RectTransform rect){
        var viewport=Box("Scroll viewport",rect,new Rect(30,116,840,300));
        var viewportImage=viewport.gameObject.AddComponent<Image>();CrewUiTheme.Image(viewportImage,"surface");
        viewport.gameObject.AddComponent<RectMask2D>();
        answerText=Label("Scrollable message",viewport,new Rect(14,8,780,284),"",27);
        answerScroll=viewport.gameObject.AddComponent<ScrollRect>();
        answerScroll.viewport=viewport;answerScroll.content=answerText.rectTransform;
        answerScroll.horizontal=false;answerScroll.vertical=true;answerScroll.inertia=false;
        // Clamped with no inertia, so scrolling stops at the ends and halts as soon as input
        // stops.
        answerScroll.movementType=ScrollRect.MovementType.Clamped;answerScroll.scrollSensitivity=34;
        var scrollbar=Box("Scrollbar",viewport,new Rect(812,0,24,300));
        var track=scrollbar.gameObject.AddComponent<Image>();CrewUiTheme.Image(track,"progress-track");
        var handle=Box("Handle",scrollbar,new Rect(0,0,24,60));
        var thumb=handle.gameObject.AddComponent<Image>();CrewUiTheme.Image(thumb,"slider-thumb");
        var control=scrollbar.gameObject.AddComponent<Scrollbar>();control.handleRect=handle;control.targetGraphic=thumb;
        control.direction=Scrollbar.Direction.BottomToTop;answerScroll.verticalScrollbar=control;
        answerScroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.AutoHide;
        // readingArea holds the whole scroll group, so one SetActive shows or hides text and
        // scrollbar together.
        readingArea=viewport.gameObject;
    }
    public void Idle() {
        // ReadOnly shows the back button offline, so Idle hides it again on the next line.
        ReadOnly("PREGATIT","Terminalul "+TeamName+".\nTura incepe automat.");
        close.gameObject.SetActive(false);
        Buttons("CONTINUA DEMONSTRATIA",()=>OpenRequested?.Invoke());
    }
    /// <summary>
    /// Does nothing before Build.
    /// </summary>
    public void SetScore(string text){if(scoreLabel!=null)scoreLabel.text=text;}
    /// <summary>
    /// The timer shows only when available is true and the phase is QUESTION or ANSWER. Urgent
    /// means needsAction with at most 5 s left. For example, 4.2 s ceils to 5 and reads with a "! "
    /// prefix and "05s". At zero or below, the expired caption replaces the countdown. A fraction
    /// of .5 sizes the fill to 420 of 840 units.
    /// </summary>
    public void SetPhaseCountdown(string phase,double seconds,float fraction,bool available,bool needsAction){
        if(phaseTimerLabel==null)return;
        bool active=available && (phase=="QUESTION" || phase=="ANSWER");
        phaseTimerLabel.gameObject.SetActive(active);phaseTimerTrack.gameObject.SetActive(active);
        if(!active)return;
        bool urgent=needsAction && seconds<=5;
        // .5+.5·sin stays within 0..1, so the alpha runs from .65 to 1. It changes only when this
        // method is called again.
        float pulse=.65f+.35f*(.5f+.5f*Mathf.Sin(Time.unscaledTime*9));
        var color=urgent ? new Color(1,.22f,.28f,pulse) : CrewUiTheme.Accent;
        phaseTimerLabel.color=color;
        phaseTimerLabel.text=(seconds<=0 ? "TIMP EXPIRAT" : (urgent ? "! " : "")+(phase=="QUESTION" ? "ÎNTREBARE" : "RĂSPUNS")+string.Format(" · {0:00}s",System.Math.Ceiling(seconds)));
        phaseTimerFill.color=color;
        phaseTimerFill.rectTransform.sizeDelta=new Vector2(840*Mathf.Clamp01(fraction),7);
    }
    /// <summary>
    /// Waiting sets its own title, so the status is overwritten afterwards.
    /// </summary>
    public void VoteRecorded(string text){Waiting(text);status.text="VOT ÎNREGISTRAT";}
    /// <summary>
    /// Questions are capped at 1000 characters online and 240 locally. Answers are capped at 2000.
    /// </summary>
    public void EditQuestion(){Editor("PUNE ÎNTREBAREA",TeamName+" întreabă echipa adversă.",online ? 1000 : 240);}
    public void EditAnswer(string question){Editor("E RÂNDUL TĂU SĂ RĂSPUNZI",question,2000);}
    /// <summary>
    /// editing stays false while the field is cleared, so onValueChanged does not touch the button.
    /// After Buttons enables the primary button, it is disabled again until text arrives.
    /// StopAllCoroutines cancels any earlier pending focus before a new one starts.
    /// </summary>
    void Editor(string title,string prompt,int limit){
        StopAllCoroutines();
        editing=false;if(ballot!=null)ballot.gameObject.SetActive(false);interaction.interactable=true;
        readingArea.SetActive(false);message.gameObject.SetActive(true);
        status.text=title;message.text=prompt;message.rectTransform.sizeDelta=new Vector2(840,112);
        field.gameObject.SetActive(true);field.characterLimit=limit;field.text="";
        close.gameObject.SetActive(!online);close.interactable=true;
        Buttons("TRIMITE · ENTER",()=>SubmitRequested?.Invoke());
        editing=true;first.interactable=false;StartCoroutine(FocusInput());}
    /// <summary>
    /// Enter or numpad Enter pressed this frame with neither Shift key held.
    /// </summary>
    static bool PlainEnter(){
        var keyboard=Keyboard.current;
        if(keyboard==null || keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed)return false;
        return keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame;
    }
    /// <summary>
    /// Focuses the field after .15 s. Any later screen switch, LockInput or pending state cancels
    /// it through StopAllCoroutines.
    /// </summary>
    System.Collections.IEnumerator FocusInput(){yield return new WaitForSeconds(.15f);field.ActivateInputField();}
    public void Voting(string question,string answer){ReadOnly("VOTEAZĂ OM / AI","INTREBARE\n"+question+"\n\nRASPUNS\n"+answer);Buttons("OM",()=>HumanRequested?.Invoke(),"AI",()=>AIRequested?.Invoke());}
    /// <summary>
    /// ReadOnly runs only when the ballot is not already showing, because it hides the ballot and
    /// resets the screen. Repeat calls refresh status and ballot in place. A non-empty ownVotes
    /// counts as already voted. The submit button is shown for eligible or already-voted players,
    /// and it sends ballot.Choices as they stand when clicked.
    /// </summary>
    internal void Ballot(string turnId,string question,RespondentAnswer[] responses,string[] names,VoteChoice[] ownVotes,bool eligible){
        bool alreadyVoted=ownVotes!=null && ownVotes.Length>0;
        if(!ballot.gameObject.activeSelf)ReadOnly("ALEGE OM / AI PENTRU FIECARE",question);
        readingArea.SetActive(false);
        status.text=alreadyVoted ? "BULETIN ÎNREGISTRAT" : eligible ? string.Format("ALEGE {0} IDENTITĂȚI · DERULEAZĂ",ShipBallotRules.Targets(responses).Length) : "ECHIPA ADVERSĂ VOTEAZĂ";
        ballot.Show(turnId,question,responses,names,ownVotes,eligible);
        Buttons(ballot.Progress,()=>BallotRequested?.Invoke(ballot.Choices));
        first.gameObject.SetActive(eligible || alreadyVoted);first.interactable=ballot.Complete;
        second.gameObject.SetActive(false);
    }
    /// <summary>
    /// Shows the result with no action buttons. The back button stays visible offline.
    /// </summary>
    public void Result(string result){ReadOnly("REZULTAT",result);first.gameObject.SetActive(false);second.gameObject.SetActive(false);}
    /// <summary>
    /// Hides all three buttons and locks the screen until a later screen method re-enables
    /// interaction.
    /// </summary>
    public void Waiting(string text){ReadOnly("ASTEAPTA",text);first.gameObject.SetActive(false);second.gameObject.SetActive(false);close.gameObject.SetActive(false);LockInput();}
    /// <summary>
    /// A non-interactable CanvasGroup disables every button and the field together.
    /// </summary>
    public void LockInput(){StopAllCoroutines();interaction.interactable=false;field.DeactivateInputField();}
    public void SetOnlinePending(bool pending){
        interaction.interactable=!pending;
        // Re-syncs the primary button with the ballot, because interactable can change while
        // pending.
        if(ballot!=null && ballot.gameObject.activeSelf){ballot.SetPending(pending);first.interactable=ballot.Complete;}
        if(pending){StopAllCoroutines();field.DeactivateInputField();}
    }
    public void SetPresentationOpacity(float opacity){interaction.alpha=Mathf.Clamp01(opacity);}
    /// <summary>
    /// Foot, stand and status light stay visible. Only the monitor body and glass hide, and the
    /// canvas fades fully.
    /// </summary>
    public void SetMonitorVisible(bool visible){monitorBody.SetActive(visible);screenGlass.SetActive(visible);SetPresentationOpacity(visible ? 1 : 0);}
    /// <summary>
    /// screen.parent is the terminal root, so the whole terminal shrinks to 63%.
    /// </summary>
    public void SetRetracted(bool retracted){screen.parent.localScale=Vector3.one*(retracted ? .63f : 1);}
    /// <summary>
    /// Ignored unless the editor is showing.
    /// </summary>
    public void UpdateOnlineQuestion(string question){if(editing)message.text=question;}
    /// <summary>
    /// Content height is the larger of 284 and the text's preferred height plus 24. For example, a
    /// preferred height of 500 gives 524 inside a 300-unit viewport. ForceUpdateCanvases lets the
    /// ScrollRect see the new size before the position is reset to 1, the top.
    /// </summary>
    void ReadOnly(string title,string text){StopAllCoroutines();editing=false;if(ballot!=null)ballot.gameObject.SetActive(false);field.DeactivateInputField();field.gameObject.SetActive(false);status.text=title;message.gameObject.SetActive(false);readingArea.SetActive(true);interaction.interactable=true;answerText.text=text;answerText.rectTransform.sizeDelta=new Vector2(780,Mathf.Max(284,answerText.preferredHeight+24));Canvas.ForceUpdateCanvases();answerScroll.StopMovement();answerScroll.verticalNormalizedPosition=1;close.gameObject.SetActive(!online);close.interactable=true;}
    /// <summary>
    /// The second button is hidden when other is null. Both buttons are re-enabled, and callers
    /// disable them afterwards when needed.
    /// </summary>
    void Buttons(string caption,Action action,string other=null,Action otherAction=null){
        first.gameObject.SetActive(true);firstCaption.text=caption;firstAction=action;first.interactable=true;second.interactable=true;
        second.gameObject.SetActive(other!=null);secondCaption.text=other??"";secondAction=otherAction;
    }
    /// <summary>
    /// Anchors and pivots at top-left with y measured downward. Rect(30,70,…) becomes
    /// anchoredPosition (30,-70).
    /// </summary>
    RectTransform Box(string name,Transform parent,Rect bounds){
        var box=new GameObject(name,typeof(RectTransform));var rect=box.GetComponent<RectTransform>();rect.SetParent(parent,false);
        rect.pivot=rect.anchorMin=rect.anchorMax=new Vector2(0,1);rect.anchoredPosition=new Vector2(bounds.x,-bounds.y);
        rect.sizeDelta=bounds.size;return rect;
    }
    /// <summary>
    /// Labels named Brand, Status or Caption get the heading style, which covers every button
    /// caption from MakeButton. Rich text is off, so markup shows literally, and text that
    /// overflows vertically is truncated.
    /// </summary>
    Text Label(string name,Transform parent,Rect bounds,string value,int size){
        var text=Box(name,parent,bounds).gameObject.AddComponent<Text>();
        text.font=font;text.fontSize=size;text.text=value;text.color=CrewUiTheme.Ink;
        if(name=="Brand" || name=="Status" || name=="Caption"){text.font=CrewUiTheme.HeadingFont;text.fontStyle=FontStyle.Bold;text.color=CrewUiTheme.Accent;}
        text.raycastTarget=false;text.supportRichText=false;text.verticalOverflow=VerticalWrapMode.Truncate;return text;
    }
    Button MakeButton(string name,Transform parent,Rect bounds,out Text caption){
        var surface=Box(name,parent,bounds);var image=surface.gameObject.AddComponent<Image>();var button=surface.gameObject.AddComponent<Button>();
        button.targetGraphic=image;CrewUiTheme.ApplyButton(button,name=="Primary");
        caption=Label("Caption",surface,new Rect(4,2,bounds.width-8,bounds.height-4),"",25);
        caption.alignment=TextAnchor.MiddleCenter;caption.color=name=="Primary"?CrewBluePalette.DeepInk:CrewUiTheme.Ink;
        // With navigation off, arrow keys or a gamepad cannot move selection between buttons.
        var navigation=button.navigation;navigation.mode=Navigation.Mode.None;button.navigation=navigation;
        return button;
    }
    /// <summary>
    /// Uses the URP Lit shader. A glowing material also emits its own colour.
    /// </summary>
    Material Mat(Color color,bool glow=false){var material=new Material(Shader.Find("Universal Render Pipeline/Lit"));material.SetColor("_BaseColor",color);if(glow){material.EnableKeyword("_EMISSION");material.SetColor("_EmissionColor",color);}materials.Add(material);return material;}
    /// <summary>
    /// Cubes share the passed material through sharedMaterial. Their colliders are removed.
    /// </summary>
    GameObject Part(string name,Transform parent,Vector3 position,Vector3 scale,Material material){var part=GameObject.CreatePrimitive(PrimitiveType.Cube);part.name=name;part.transform.SetParent(parent,false);part.transform.localPosition=position;part.transform.localScale=scale;part.GetComponent<Renderer>().sharedMaterial=material;Destroy(part.GetComponent<Collider>());return part;}
    void OnDestroy(){foreach(var material in materials) if(material!=null) Destroy(material);}
}
}

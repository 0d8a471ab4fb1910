/*
 * Runs a networked multi-device candy-flinging game in Unity: one device hosts through Unity's
 * Network API and RPCs, others join as clients, and the string game_state decides what OnGUI draws
 * and what input does. On the host the flow goes menu, game_prep (gather players, set sliders),
 * pick_bowl (each client in turn claims a side through PickedBowl), ready_up, game and
 * show_scores, and clients follow through SetGameState RPCs. During play FixedUpdate turns touches
 * into grabs and throws, and candy data handed to SendCandy travels as '#'-joined text to
 * SpawnCandy on another device. When the host's deadline passes, EndGame makes each client count
 * its candies by color and ReportScore totals them, routing by the side_to_conn and conn_to_side
 * maps filled during bowl picking.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Net;
using Boo.Lang;
using Boo.Lang.Runtime;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public partial class MainController : MonoBehaviour
{
    /// <summary>
    /// Protocol version sent in server_message; a client compares it with server_version from
    /// VersionCheck and shows the mismatch dialog when they differ.
    /// </summary>
    public int version;

    /// <summary>
    /// Current phase that OnGUI, FixedUpdate and the RPCs branch on; values set in this class
    /// include menu, game_prep, pick_bowl, ready_up, game, show_scores, winner and loser.
    /// </summary>
    public string game_state;

    public List all_states;

    /// <summary>
    /// Maps a finger id, or the string "click" for the mouse in debug mode, to a three-item List:
    /// start screen position, start time and the grabbed Transform. FixedUpdate and OnGUI read
    /// items 0, 1 and 2 by index, so that order must stay.
    /// </summary>
    public Hash current_touches;

    public bool multitouch_warning;

    public List candy_prefabs;

    /// <summary>
    /// Maps a warning alignment to the Time.time at which its image stops showing; the starting
    /// values of 0 mean nothing shows until AddWarning sets a later time.
    /// </summary>
    public Hash warnings;

    /// <summary>
    /// Multiplier on swipe speed: a throw's vector is the swipe direction divided by the swipe's
    /// duration, times this value.
    /// </summary>
    public int speed_factor;

    public bool debug;

    /// <summary>
    /// Player numbers that have sent Ready; the Ready RPC adds a number only if it is not already
    /// present.
    /// </summary>
    public List ready_players;

    /// <summary>
    /// Connection index to total score, filled by ReportScore; its count reaching the number of
    /// connections is what triggers ranking and the score screen.
    /// </summary>
    public Hash player_scores;

    /// <summary>
    /// Index-aligned with candy_scores: EndGame counts candies per index of this list, and
    /// ReportScore multiplies each count by candy_scores at the same index.
    /// </summary>
    public List candy_colors;

    public List candy_scores;

    /// <summary>
    /// Holds a duration in seconds until StartGame adds the current Time.time, after which it is
    /// the absolute time at which the host ends the round.
    /// </summary>
    public int time_limit;

    /// <summary>
    /// Set by a host slider only when candy_prefabs has more than one entry.
    /// </summary>
    public int candy_variety;

    public List miss_sound_names;

    /// <summary>
    /// Filled in the first Initialize with one loaded clip per name in miss_sound_names, and drawn
    /// from at random by EmptyTouch.
    /// </summary>
    public List miss_sounds;

    /// <summary>
    /// Set to 0.75 seconds past Time.time when bowls spawn and when a round starts.
    /// </summary>
    public object transition;

    /// <summary>
    /// Candy count for the opening spill, set by the host slider within 0 to 150.
    /// </summary>
    public int num_candies;

    public IPAddress discovery_address;

    public int discovery_port;

    /// <summary>
    /// Port used both for hosting and for connecting.
    /// </summary>
    public int server_port;

    /// <summary>
    /// Address typed into the join dialog or restored from the "last_server" preference; it is
    /// cleared on a failed connection, so the menu falls back to the "Share candy!" button.
    /// </summary>
    public string server_ip;

    /// <summary>
    /// While true, OnGUI shows the join-by-IP modal window.
    /// </summary>
    public bool join_by_ip;

    /// <summary>
    /// While set, OnGUI shows network_error in a modal window; network_error_window clears both.
    /// </summary>
    public bool network_haserror;

    public string network_error;

    /// <summary>
    /// conn_to_side maps a connection index to a side number and side_to_conn maps back; PickedBowl
    /// sets both together, and RPCs addressed by side read side_to_conn.
    /// </summary>
    public Hash conn_to_side;

    public Hash side_to_conn;

    /// <summary>
    /// Index into Network.connections of the client now picking a bowl; -1 means no picking is
    /// under way.
    /// </summary>
    public int picking_player;

    public GUISkin gui_skin;

    public Vector2 scale_factor;

    /// <summary>
    /// Named screen rectangles in a 1024×600 layout (the size of fullscreen_rect), looked up by
    /// name in OnGUI and the dialog windows.
    /// </summary>
    public Hash gui_rects;

    /// <summary>
    /// Connection icon spots keyed by side 0 to 3, placed 75 pixels apart so the 128-pixel icons
    /// overlap.
    /// </summary>
    public Hash connect_icon_rects;

    /// <summary>
    /// One base position per bowl, one in each XZ quadrant; SpawnBowls scales each and pairs index
    /// i with the i-th chosen color.
    /// </summary>
    public List bowl_positions;

    /// <summary>
    /// Digit-to-letter table used by IPToHex and, in reverse, by HexToIP. None of the letters is a
    /// hex digit A–F, so reversing the swap cannot mistake a real hex letter for a substituted
    /// digit.
    /// </summary>
    protected Hash hex_replace;

    public Texture2D tex_orange;

    public Texture2D tex_blue;

    public Texture2D sliderkey_candy;

    public Texture2D sliderkey_time;

    public Texture2D menu_bg;

    public Texture2D logo;

    public Hash connect_icon_tex;

    /// <summary>
    /// Keyed by warning alignment; Initialize loads one image per key, named "warning_" plus the
    /// key.
    /// </summary>
    public Hash warning_imgs;

    public Hash textures;

    public Hash bowl_textures;

    public float next_beacon;

    public string server_name;

    public string server_message;

    /// <summary>
    /// Version parsed from the host's VersionCheck message; 0 means none has been received, and
    /// OnGUI checks for a mismatch only when it is nonzero.
    /// </summary>
    public int server_version;

    public string my_name;

    /// <summary>
    /// Set by the SetPlayerNumber RPC to this client's connection index on the host, and sent back
    /// with Ready.
    /// </summary>
    public int player_number;

    /// <summary>
    /// Seeds defaults. Initialize later resets the per-round collections, so only the lookup tables
    /// and settings set here carry across rounds.
    /// </summary>
    public MainController()
    {
        this.version = 1;
        this.game_state = "menu";
        this.all_states = new List(new object[]
        {
            "menu",
            "game_prep",
            "pick_bowl",
            "game"
        });
        this.current_touches = new Hash();
        this.candy_prefabs = new List(new object[]
        {
            "jellybean"
        });
        this.warnings = new Hash
        {
            { "center", 0 },
            { "left", 0 },
            { "right", 0 }
        };
        this.speed_factor = 10;
        this.debug = true;
        this.ready_players = new List();
        this.player_scores = new Hash();
        this.candy_colors = new List(new object[]
        {
            Color.blue,
            Color.cyan,
            Color.green,
            Color.magenta,
            Color.red,
            Color.yellow
        });
        this.candy_scores = new List();
        this.time_limit = 60;
        this.candy_variety = 1;
        this.miss_sound_names = new List(new object[]
        {
            "miss_01",
            "miss_02",
            "miss_03",
            "miss_04"
        });
        this.miss_sounds = new List();
        this.num_candies = 100;
        this.discovery_address = IPAddress.Parse("239.255.54.64");
        this.discovery_port = 5465;
        this.server_port = 5464;
        this.conn_to_side = new Hash();
        this.side_to_conn = new Hash();
        this.picking_player = -1;
        this.gui_rects = new Hash
        {
            { "warning_left", new Rect(0, 0, 512, 512) },
            { "warning_center", new Rect(256, 0, 512, 512) },
            { "warning_right", new Rect(512, 0, 512, 512) },
            { "start_button", new Rect(64, 320, 384, 192) },
            { "join_button", new Rect(576, 320, 384, 192) },
            { "dialog_rect", new Rect(192, 96, 640, 400) },
            { "warning_dialog_text", new Rect(32, 64, 608, 192) },
            { "warning_dialog_okay", new Rect(190, 240, 192, 128) },
            { "warning_dialog_cancel", new Rect(384, 240, 192, 128) },
            { "fullscreen_rect", new Rect(0, 0, 1024, 600) },
            { "message_rect", new Rect(0, 0, 1024, 96) },
            { "ip_notification_rect", new Rect(768, 0, 256, 64) },
            { "candy_slider_key", new Rect(576, 256, 64, 256) },
            { "candy_slider", new Rect(608, 256, 24, 256) },
            { "timer_slider_key", new Rect(776, 256, 64, 256) },
            { "timer_slider", new Rect(808, 256, 24, 256) },
            { "variety_slider_key", new Rect(676, 256, 64, 256) },
            { "variety_slider", new Rect(708, 256, 24, 256) },
            { "logo_rect", new Rect(128, 32, 768, 256) }
        };
        this.connect_icon_rects = new Hash
        {
            { 0, new Rect(576, 96, 128, 128) },
            { 1, new Rect(651, 96, 128, 128) },
            { 2, new Rect(726, 96, 128, 128) },
            { 3, new Rect(801, 96, 128, 128) }
        };
        this.bowl_positions = new List(new object[]
        {
            new Vector3(-1, 1, 1),
            new Vector3(1, 1, 1),
            new Vector3(1, 1, -1),
            new Vector3(-1, 1, -1)
        });
        this.hex_replace = new Hash
        {
            { "0", "O" },
            { "1", "I" },
            { "2", "Z" },
            { "3", "U" },
            { "4", "H" },
            { "5", "S" },
            { "6", "G" },
            { "7", "T" },
            { "8", "L" },
            { "9", "Q" }
        };
        // These texture slots start null and are filled by Resources.Load in the first Initialize.
        this.connect_icon_tex = new Hash
        {
            { "noplayer", null },
            { "player", null }
        };
        this.warning_imgs = new Hash
        {
            { "left", null },
            { "center", null },
            { "right", null }
        };
        this.textures = new Hash
        {
            { "pick_bowl", null }
        };
        this.bowl_textures = new Hash
        {
            { 0, null },
            { 1, null },
            { 2, null },
            { 3, null }
        };
    }

    /// <summary>
    /// Unity calls this once; passing true also loads assets and applies device settings that later
    /// resets skip.
    /// </summary>
    public void Start()
    {
        Initialize(true);

    }

    /// <summary>
    /// Returns to the menu by clearing per-round state and destroying every object tagged candy or
    /// bowl, so a new round starts empty. Escape, DisconnectGame and the network error window call
    /// it with first false; only the call with true loads resources, sets the sleep timeout and
    /// builds server_message.
    /// </summary>
    public void Initialize(bool first)
    {
        game_state = "menu";
        join_by_ip = false;
        ready_players = new List();
        player_scores = new Hash();
        candy_scores = new List();
        current_touches = new Hash();
        side_to_conn = new Hash();
        conn_to_side = new Hash();
        picking_player = -1;
        foreach (object tag_name in new List(new object[]
        {
            "candy",
            "bowl"
        }))
        {
            foreach (GameObject left_over in GameObject.FindGameObjectsWithTag((string)tag_name))
            {
                UnityEngine.Object.Destroy(left_over);
            }

        }

        if (first)
        {
            // Copying the keys into a List first means the loop is not enumerating warning_imgs
            // while it writes values back into it.
            foreach (object warn_name in new List(new WarningImageNames(this)))
            {
                warning_imgs[warn_name] = Resources.Load(RuntimeServices.op_Addition("warning_", warn_name));
            }

            textures["pick_bowl"] = Resources.Load("pick_bowl");
            connect_icon_tex["noplayer"] = Resources.Load("noplayer");
            connect_icon_tex["player"] = Resources.Load("player");
            foreach (object sound_name in miss_sound_names)
            {
                miss_sounds.Add(Resources.Load((string)sound_name));
            }

            // The multitouch dialog shows on the menu until dismissed when the device lacks
            // multitouch.
            multitouch_warning = !Input.multiTouchEnabled;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            my_name = SystemInfo.deviceName;
            // Builds the handshake text as a fixed prefix, "##", the version, "##" and the device
            // name; VersionCheck on a client splits it at the first and last "##".
            server_message = RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition("CandyBattle##", version.ToString()), "##"), my_name);
        }

    }

    /// <summary>
    /// Points physics gravity along the device's tilt each frame.
    /// </summary>
    public void Update()
    {
        // An all-zero reading is skipped, since normalizing a zero vector would wipe gravity.
        if (Input.acceleration.magnitude != 0)
        {
            // The accelerometer's y and z axes are swapped into world space, and normalizing then
            // scaling by 9.81 keeps gravity at a fixed strength so only its direction follows the
            // tilt.
            Physics.gravity = Vector3.Normalize(new Vector3(Input.acceleration.x, Input.acceleration.z, Input.acceleration.y))*9.81f;
        }

    }

    /// <summary>
    /// Handles touches in the physics step. A touch that begins on a candy or bowl is grabbed and
    /// recorded in current_touches; moving relays a Move message; ending turns the swipe into a
    /// throw. A touch that hits nothing plays a miss sound.
    /// </summary>
    public void FixedUpdate()
    {
        foreach (Touch touch in Input.touches)
        {
            if (touch.phase == TouchPhase.Began)
            {
                // Grabbing happens only while playing or picking a bowl; in ready_up any tap
                // instead marks the client ready.
                if (RuntimeServices.op_Member(game_state, new List(new object[]
               {
                    "game",
                    "pick_bowl"
                })))
                {
                    Transform touched_object = TouchedObject(touch.position);
                    if (touched_object != null)
                    {
                        GrabCandy(touched_object, touch.position);
                        current_touches[touch.fingerId] = new List(new object[]
                       {
                            touch.position,
                            Time.time,
                            touched_object
                        });
                    }
                    else
                    {
                        EmptyTouch(touch.position);
                    }

                }
                else if (game_state == "ready_up")
                {
                    // Only clients send Ready; the host does not report readiness to itself.
                    if (Network.isClient)
                    {
                        this.networkView.RPC("Ready", RPCMode.Server, new object[]
                       {
                            player_number
                        });
                    }

                }

            }
            else
            {
                if (touch.phase == TouchPhase.Moved)
                {
                    if (RuntimeServices.op_Member(game_state, new List(new object[]
                    {
                        "game",
                        "pick_bowl"
                   })) && current_touches.ContainsKey(touch.fingerId))
                    {
                        // Item 2 of the stored entry is the grabbed Transform.
                        RuntimeServices.Invoke(RuntimeServices.GetSlice(current_touches[touch.fingerId], string.Empty, new object[]
                       {
                            2
                        }), "SendMessage", new object[]
                       {
                            "Move",
                            new Vector2(Input.mousePosition.x, Input.mousePosition.y)
                       });
                    }

                }
                else
                {
                    if (touch.phase == TouchPhase.Ended)
                    {
                        if (RuntimeServices.op_Member(game_state, new List(new object[]
                        {
                        "game",
                        "pick_bowl"
                    })) && current_touches.ContainsKey(touch.fingerId))
                        {
                            // Start minus end, so the vector points against the finger's travel;
                            // WarnPlayer negates it again when casting its ray.
                            object swipe_vector = RuntimeServices.InvokeBinaryOperator("op_Subtraction", RuntimeServices.GetSlice(current_touches[touch.fingerId], string.Empty, new object[]
                           {
                                0
                            }), touch.position);
                            // Dividing the normalized direction by the swipe's duration makes
                            // faster swipes stronger. Example: a 0.25-second swipe with
                            // speed_factor 10 gives length 1 / 0.25 × 10 = 40.
                            swipe_vector = RuntimeServices.InvokeBinaryOperator("op_Multiply", RuntimeServices.InvokeBinaryOperator("op_Division", RuntimeServices.GetProperty(swipe_vector, "normalized"), RuntimeServices.InvokeBinaryOperator("op_Subtraction", Time.time, RuntimeServices.GetSlice(current_touches[touch.fingerId], string.Empty, new object[]
                           {
                                1
                            }))), speed_factor);
                            // The warning check runs before Throw, so its ray starts from the
                            // candy's position at release.
                            WarnPlayer((Transform)RuntimeServices.GetProperty(RuntimeServices.GetSlice(current_touches[touch.fingerId], string.Empty, new object[]
                           {
                                2
                            }), "transform"), (Vector2)swipe_vector);
                            RuntimeServices.Invoke(RuntimeServices.Invoke(RuntimeServices.GetSlice(current_touches[touch.fingerId], string.Empty, new object[]
                           {
                                2
                            }), "GetComponent", new object[]
                           {
                                "candy"
                            }), "Throw", new object[]
                           {
                                swipe_vector
                            });
                            // Removing the entry stops tracking that finger, so a later touch
                            // reusing the id starts fresh.
                            current_touches.Remove(touch.fingerId);
                        }

                    }

                }

            }

        }

        // Only the host ends a round, once Time.time reaches the absolute deadline that StartGame
        // stored in time_limit; EndGame then asks each client for its candy counts.
        if (game_state == "game" && Network.isServer && !(Time.time < time_limit))
        {
            game_state = "show_scores";
            this.networkView.RPC("EndGame", RPCMode.Others, new object[0]);
        }

    }

    /// <summary>
    /// Draws the screen for the current game_state on each GUI event, plus modal dialogs for
    /// network errors, multitouch, version mismatch and joining by IP. On the host it also runs the
    /// game_prep controls and calls StartGame from the ready_up branch. In debug mode, mouse events
    /// stand in for touches under the "click" key.
    /// </summary>
    public void OnGUI()
    {
        if (GUI.skin != gui_skin)
        {
            GUI.skin = gui_skin;
        }

        if (network_haserror)
        {
            GUI.ModalWindow(0, (Rect)gui_rects["dialog_rect"], id => network_error_window(id), "A network error has occurred");
        }

        // Escape quits from the menu, restoring the system sleep setting first, and from anywhere
        // else returns to the menu without reloading assets.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (game_state == "menu")
            {
                Screen.sleepTimeout = SleepTimeout.SystemSetting;
                Application.Quit();
            }
            else
            {
                Initialize(false);
            }

        }

        if (game_state == "menu")
        {
            GUI.DrawTexture((Rect)gui_rects["fullscreen_rect"], menu_bg);
            GUI.DrawTexture((Rect)gui_rects["logo_rect"], logo);
            // Adds sin(2t)/4 to the logo's y each frame; because the added amount swings between
            // positive and negative, the logo bobs instead of drifting away.
            RuntimeServices.SetProperty(gui_rects["logo_rect"], "y", RuntimeServices.InvokeBinaryOperator("op_Addition", RuntimeServices.GetProperty(gui_rects["logo_rect"], "y"), Mathf.Sin(Time.time*2 + 0)/4));
            if (multitouch_warning)
            {
                GUI.ModalWindow(0, (Rect)gui_rects["dialog_rect"], id => multitouch_warning_window(id), "No multitouch detected");
            }

            // Checked only once a version has arrived, since server_version stays 0 until
            // VersionCheck runs.
            if (server_version != 0 && server_version != version)
            {
                GUI.ModalWindow(1, (Rect)gui_rects["dialog_rect"], id => version_mismatch_window(id), "Game versions don't match");
            }

            if (GUI.Button((Rect)gui_rects["start_button"], "Open a bag!"))
            {
                StartGameServer();
            }

            // A known host name and address turn the join button into a direct connect; otherwise
            // the button opens the IP dialog, prefilled with the last successful address.
            if (!string.IsNullOrEmpty(server_ip) && !string.IsNullOrEmpty(server_name))
            {
                if (GUI.Button((Rect)gui_rects["join_button"], RuntimeServices.op_Addition("Share candy with\n", server_name)))
                {
                    ConnectToServer();
                }

            }
            else
            {
                if (GUI.Button((Rect)gui_rects["join_button"], "Share candy!"))
                {
                    join_by_ip = true;
                    if (PlayerPrefs.HasKey("last_server"))
                    {
                        server_ip = PlayerPrefs.GetString("last_server");
                    }

                }

            }

            if (join_by_ip)
            {
                GUI.ModalWindow(1, (Rect)gui_rects["dialog_rect"], id => join_by_ip_window(id), "Join game by IP Address");
            }

        }

        if (game_state == "game_prep")
        {
            GUI.DrawTexture((Rect)gui_rects["fullscreen_rect"], menu_bg);
            if (Network.isClient)
            {
                GUI.Box((Rect)gui_rects["fullscreen_rect"], "Pouring candy, please wait...");
            }
            else
            {
                if (Network.isServer)
                {
                    object connect_texture;
                    // Draws one icon per side 0 to 3, filled for each side that has a connection.
                    // Example: with two connections, sides 0 and 1 show the player icon and sides
                    // 2 and 3 the empty one.
                    for (int side = 0; side < 4; side = checked(side + 1))
                    {
                        if (Network.connections.Length < checked(side + 1))
                        {
                            connect_texture = connect_icon_tex["noplayer"];
                        }
                        else
                        {
                            connect_texture = connect_icon_tex["player"];
                        }

                        GUI.DrawTexture((Rect)connect_icon_rects[side], (Texture)connect_texture);
                    }

                    // GUI.VerticalSlider takes the top value before the bottom one, so the candy
                    // slider runs from 150 at the top to 0 at the bottom and the timer from 180 to
                    // 30; the cast truncates the float.
                    num_candies = checked((int)GUI.VerticalSlider((Rect)gui_rects["candy_slider"], num_candies, 150, 0));
                    time_limit = checked((int)GUI.VerticalSlider((Rect)gui_rects["timer_slider"], time_limit, 180, 30));
                    GUI.DrawTexture((Rect)gui_rects["candy_slider_key"], sliderkey_candy);
                    GUI.DrawTexture((Rect)gui_rects["timer_slider_key"], sliderkey_time);
                    if (candy_prefabs.Count > 1)
                    {
                        candy_variety = checked((int)GUI.VerticalSlider((Rect)gui_rects["variety_slider"], candy_variety, candy_prefabs.Count, 1));
                    }

                    GUI.Box((Rect)gui_rects["ip_notification_rect"], RuntimeServices.op_Addition("Server IP: ", Network.player.ipAddress));
                    // GO needs at least one client and starts bowl picking with the first
                    // connection, so picking_player 0 matches Network.connections[0].
                    if (Network.connections.Length > 0 && GUI.Button((Rect)gui_rects["start_button"], "GO"))
                    {
                        this.networkView.RPC("SetGameState", Network.connections[0], new object[]
                       {
                            "pick_bowl"
                        });
                        picking_player = 0;
                        transition = Time.time + 0.75f;
                        SpawnBowls();
                    }

                }

            }

        }

        if (game_state == "pick_bowl")
        {
            if (Network.isClient)
            {
                GUI.DrawTexture((Rect)gui_rects["fullscreen_rect"], (Texture)textures["pick_bowl"]);
            }

        }

        if (game_state == "ready_up")
        {
            if (Network.isClient)
            {
                GUI.DrawTexture((Rect)gui_rects["fullscreen_rect"], menu_bg);
                GUI.Box((Rect)gui_rects["fullscreen_rect"], "GET CANDIES, WIN GAME. TAP TO READY");
            }
            else
            {
                if (Network.isServer)
                {
                    GUI.Box((Rect)gui_rects["fullscreen_rect"], "GET READY");
                    // StartGame switches game_state to game, so this call happens on a single
                    // frame.
                    StartGame();
                }

            }

        }

        if (game_state == "winner")
        {
            GUI.DrawTexture((Rect)gui_rects["fullscreen_rect"], menu_bg);
            GUI.Box((Rect)gui_rects["fullscreen_rect"], "\n\n\nYOU ARE CANDY KING");
        }

        if (game_state == "loser")
        {
            GUI.DrawTexture((Rect)gui_rects["fullscreen_rect"], menu_bg);
            GUI.Box((Rect)gui_rects["fullscreen_rect"], "\n\n\nYOU LOSE");
        }

        if (game_state == "show_scores")
        {
            GUI.DrawTexture((Rect)gui_rects["fullscreen_rect"], menu_bg);
            // Scores are shown only once every connection has reported, keyed by connection index
            // 0 to count − 1.
            if (player_scores.Count == Network.connections.Length)
            {
                string score_msg = "\n\n\n";
                int i;
                for (i = 0; i != Network.connections.Length; i += 1)
                {
                    score_msg = RuntimeServices.op_Addition(score_msg, RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition("PLAYER ", i.ToString()), ": "), player_scores[i].ToString()), "\n"));
                }

                GUI.Box((Rect)gui_rects["fullscreen_rect"], score_msg);
            }

        }

        // Warning images overlay both the game screen and the bowl-picking screen.
        if (RuntimeServices.op_Member(game_state, new List(new object[]
        {
            "game",
            "pick_bowl"
        })))
        {
            foreach (object warn_name in warnings.Keys)
            {
                // A warning stays visible while Time.time is below the expiry AddWarning set, so
                // each one lasts 0.5 seconds.
                if (RuntimeServices.ToBool(RuntimeServices.InvokeBinaryOperator("op_LessThan", Time.time, warnings[warn_name])))
                {
                    GUI.DrawTexture((Rect)gui_rects[RuntimeServices.InvokeBinaryOperator("op_Addition", "warning_", warn_name)], (Texture)warning_imgs[warn_name]);
                }

            }

            // Debug input mirrors the touch handling for a mouse and adds key shortcuts: C spills
            // 50 candies locally, and 1, 2 and 3 raise the left, center and right warnings.
            if (debug)
            {
                Event e = Event.current;
                if (e.type == EventType.MouseDown)
                {
                    Vector2 click_position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                    Transform clicked_object = TouchedObject(click_position);
                    if (clicked_object != null)
                    {
                        GrabCandy(clicked_object, click_position);
                        current_touches["click"] = new List(new object[]
                       {
                            click_position,
                            Time.time,
                            clicked_object
                        });
                    }
                    else
                    {
                        EmptyTouch(click_position);
                    }

                }
                else
                {
                    if (e.type == EventType.MouseUp && current_touches.ContainsKey("click"))
                    {
                        Vector2 swipe_vector = (Vector2)RuntimeServices.InvokeBinaryOperator("op_Subtraction", RuntimeServices.GetSlice(current_touches["click"], string.Empty, new object[]
                       {
                            0
                        }), new Vector2(Input.mousePosition.x, Input.mousePosition.y));
                        swipe_vector = (Vector2)RuntimeServices.InvokeBinaryOperator("op_Multiply", RuntimeServices.InvokeBinaryOperator("op_Division", swipe_vector.normalized, RuntimeServices.InvokeBinaryOperator("op_Subtraction", Time.time, RuntimeServices.GetSlice(current_touches["click"], string.Empty, new object[]
                       {
                            1
                        }))), speed_factor);
                        // Mouse throws happen only in game.
                        if (game_state == "game")
                        {
                            try
                            {
                                WarnPlayer((Transform)RuntimeServices.GetProperty(RuntimeServices.GetSlice(current_touches["click"], string.Empty, new object[]
                               {
                                    2
                                }), "transform"), swipe_vector);
                                RuntimeServices.Invoke(RuntimeServices.Invoke(RuntimeServices.GetSlice(current_touches["click"], string.Empty, new object[]
                               {
                                    2
                                }), "GetComponent", new object[]
                               {
                                    "candy"
                                }), "Throw", new object[]
                               {
                                    swipe_vector
                                });
                            }
                            catch (MissingReferenceException)
                            {
                                // The grabbed candy may already have been destroyed; the error is
                                // logged and the entry is still removed below.
                                Debug.Log(RuntimeServices.InvokeBinaryOperator("op_Addition", "Missing object: ", current_touches["click"]));
                            }

                            current_touches.Remove("click");
                        }

                    }
                    else
                    {
                        if (e.type == EventType.MouseDrag && current_touches.ContainsKey("click"))
                        {
                            // The stored object is tested first, so a destroyed candy is not sent
                            // Move.
                            if (RuntimeServices.ToBool(RuntimeServices.GetSlice(current_touches["click"], string.Empty, new object[]
                           {
                                2
                            })))
                            {
                                RuntimeServices.Invoke(RuntimeServices.GetSlice(current_touches["click"], string.Empty, new object[]
                               {
                                    2
                                }), "SendMessage", new object[]
                               {
                                    "Move",
                                    new Vector2(Input.mousePosition.x, Input.mousePosition.y)
                                });
                            }

                        }
                        else
                        {
                            if (e.type == EventType.KeyUp && e.keyCode == KeyCode.C)
                            {
                                SpawnCandy("50", default(NetworkMessageInfo));
                            }
                            else
                            {
                                if (e.type == EventType.KeyUp && e.keyCode == KeyCode.Alpha1)
                                {
                                    AddWarning("left");
                                }
                                else
                                {
                                    if (e.type == EventType.KeyUp && e.keyCode == KeyCode.Alpha2)
                                    {
                                        AddWarning("center");
                                    }
                                    else
                                    {
                                        if (e.type == EventType.KeyUp && e.keyCode == KeyCode.Alpha3)
                                        {
                                            AddWarning("right");
                                        }

                                    }

                                }

                            }

                        }

                    }

                }

            }

        }

    }

    /// <summary>
    /// Leaves the network session when the application exits.
    /// </summary>
    public void OnApplicationQuit()
    {
        Network.Disconnect();
    }

    /// <summary>
    /// Starts a round on the host: gives each candy color a score, fixes the deadline, switches
    /// clients to game, opens the claimed walls and spills num_candies random candies.
    /// </summary>
    public void StartGame()
    {
        // With the six default colors, r_count = int(1 + 0.6) = 1 and y_count = int(1 + 1.2) = 2,
        // so one color is worth 500, two are worth −750 and the other three are worth 100.
        int r_count = checked((int)(1 + candy_colors.Count*0.1));
        int y_count = checked((int)(1 + candy_colors.Count*0.2));
        while (r_count > 0)
        {
            candy_scores.Add(500);
            r_count = checked(r_count - 1);
        }

        while (y_count > 0)
        {
            candy_scores.Add(-750);
            y_count = checked(y_count - 1);
        }

        // Pads with 100s until there is one score per color; if the first two counts already reach
        // the color count, no 100s are added.
        while (candy_scores.Count < candy_colors.Count)
        {
            candy_scores.Add(100);
        }

        // Shuffles the scores in place. Random.Range with ints excludes its upper bound, so
        // swap_index runs from i to Count − 1 and each ordering can occur, which means the
        // color-to-score mapping changes from round to round.
        int i = 0;
        int score_count = candy_scores.Count;
        for (; i < score_count; ++i)
        {
            object old_score;
            int swap_index;
            old_score = candy_scores[i];
            swap_index = Random.Range(i, candy_scores.Count);
            candy_scores[i] = candy_scores[swap_index];
            candy_scores[swap_index] = old_score;
        }

        // Turns the duration into an absolute end time. Example: a 60-second limit started at
        // Time.time 12.4 gives int(72.4) = 72.
        time_limit = checked((int)(time_limit + Time.time));
        this.networkView.RPC("SetGameState", RPCMode.Others, new object[]
       {
            "game"
        });
        game_state = "game";
        // Passing false makes the walls of claimed sides into triggers, so candies can leave
        // through them.
        ToggleWalls(false);
        // A string holding only a count makes SpawnCandy spawn that many random candies near the
        // center.
        SpawnCandy(num_candies.ToString(), default(NetworkMessageInfo));
        transition = Time.time + 0.75f;
    }

    /// <summary>
    /// Spawns four bowls on the host, each a different color, for clients to pick in turn. Colors
    /// are drawn until four distinct ones are found, so candy_colors needs at least four different
    /// values or the loop does not end.
    /// </summary>
    public void SpawnBowls()
    {
        List used_colors = new List();
        object color;
        while (used_colors.Count < 4)
        {
            color = choice(candy_colors);
            if (RuntimeServices.ToBool(RuntimeServices.InvokeBinaryOperator("op_NotMember", color, used_colors)))
            {
                used_colors.Add(color);
            }

        }

        int i = 0;
        int position_count = bowl_positions.Count;
        for (; i != position_count; ++i)
        {
            object bowl_color = used_colors[i];
            object pos = (Vector3)bowl_positions[i];
            Quaternion bowl_rotation = Quaternion.identity;
            bowl_rotation.eulerAngles = new Vector3(Random.Range(-80, -95), Random.Range(0, 15), 0);
            // Each coordinate is scaled by Random.Range(12, 25) / 10.0, which with integer
            // arguments is a factor from 1.2 to 2.4.
            RuntimeServices.SetProperty(pos, "x", RuntimeServices.InvokeBinaryOperator("op_Multiply", RuntimeServices.GetProperty(pos, "x"), Random.Range(12, 25)/10.0));
            RuntimeServices.SetProperty(pos, "y", RuntimeServices.InvokeBinaryOperator("op_Multiply", RuntimeServices.GetProperty(pos, "y"), Random.Range(12, 25)/10.0));
            RuntimeServices.SetProperty(pos, "z", RuntimeServices.InvokeBinaryOperator("op_Multiply", RuntimeServices.GetProperty(pos, "z"), Random.Range(12, 25)/10.0));
            GameObject bowl = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("bowl"), (Vector3)pos, bowl_rotation);
            // SetLook receives a two-item List of prefab name and color.
            bowl.SendMessage("SetLook", new List(new object[]
           {
                "bowl",
                bowl_color
            }));
        }

        game_state = "pick_bowl";
    }

    /// <summary>
    /// Host handler for the current picker's bowl choice; info must offer "side" and "color". It
    /// records the side in both maps, tells that client its number, moves it to ready_up, gives it
    /// the wall of that side and a local bowl of the same color, then passes picking to the next
    /// connection. After the last connection the host clears the bowls and enters ready_up itself.
    /// </summary>
    public void PickedBowl(object info)
    {
        if (Network.isClient)
        {
            Debug.LogError("PickedBowl() called on client! This should never happen.");
        }
        else
        {
            Debug.Log(RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition("Assign Player ", picking_player.ToString()), " to side "), RuntimeServices.GetSlice(info, string.Empty, new object[]
           {
                "side"
            }).ToString()));
            side_to_conn[RuntimeServices.GetSlice(info, string.Empty, new object[]
           {
                "side"
            })] = picking_player;
            conn_to_side[picking_player] = RuntimeServices.GetSlice(info, string.Empty, new object[]
           {
                "side"
            });
            this.networkView.RPC("SetPlayerNumber", Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, picking_player)], new object[]
           {
                picking_player
            });
            this.networkView.RPC("SetGameState", Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, picking_player)], new object[]
           {
                "ready_up"
            });
            GameObject[] walls = GameObject.FindGameObjectsWithTag("wall");
            foreach (GameObject wall_object in walls)
            {
                playerwall wall = wall_object.GetComponent("playerwall") as playerwall;
                if (RuntimeServices.EqualityOperator(wall.side, RuntimeServices.GetSlice(info, string.Empty, new object[]
               {
                    "side"
                })))
                {
                    // The claimed wall remembers the connection that owns it.
                    wall.player = Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, picking_player)];
                }

            }

            // Sends the color as "r#g#b" for SpawnBowl to split and parse.
            string color_string = new List(new object[]
           {
                RuntimeServices.GetProperty(RuntimeServices.GetSlice(info, string.Empty, new object[]
               {
                    "color"
                }), "r"),
                RuntimeServices.GetProperty(RuntimeServices.GetSlice(info, string.Empty, new object[]
               {
                    "color"
                }), "g"),
                RuntimeServices.GetProperty(RuntimeServices.GetSlice(info, string.Empty, new object[]
               {
                    "color"
                }), "b")
            }).Join("#");
            this.networkView.RPC("SpawnBowl", Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, picking_player)], new object[]
           {
                color_string
            });
            // Advances while connections remain after picking_player. Example with three
            // connections: at 0, 3 − 1 − 0 = 2 > 0, so player 1 picks next; at 2 the result is 0
            // and picking ends.
            if (checked(Network.connections.Length - 1 - picking_player) > 0)
            {
                picking_player = checked(picking_player + 1);
                this.networkView.RPC("SetGameState", Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, picking_player)], new object[]
               {
                    "pick_bowl"
                });
            }
            else
            {
                GameObject[] bowls = GameObject.FindGameObjectsWithTag("bowl");
                foreach (GameObject bowl in bowls)
                {
                    UnityEngine.Object.Destroy(bowl);
                }

                game_state = "ready_up";
            }

        }

    }

    /// <summary>
    /// Client RPC that rebuilds the picked bowl's color from "r#g#b" and places the bowl at a fixed
    /// spot, upright, with rotation frozen so it stays that way.
    /// </summary>
    [RPC]
    public void SpawnBowl(string color)
    {
        string[] bowl_color = color.Split(new char[]
        {
            '#'
        });
        Color final_color = new Color(float.Parse(bowl_color[0]), float.Parse(bowl_color[1]), float.Parse(bowl_color[2]));
        Quaternion bowl_rotation = Quaternion.identity;
        bowl_rotation.eulerAngles = new Vector3(-90, 0, 0);
        GameObject bowl = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("bowl"), new Vector3(2, 1, 0), bowl_rotation);
        bowl.SendMessage("SetLook", new List(new object[]
       {
            "bowl",
            final_color
        }));
        bowl.rigidbody.constraints = RigidbodyConstraints.FreezeRotation;
    }

    /// <summary>
    /// Forwards a candy that is leaving this device; candy_info must supply "direction",
    /// "candy_info" and "side". After a count of "1" is put in front, the joined string has the
    /// layout SpawnCandy reads: count, side name, prefab, r, g, b, swipe x, swipe y and side number
    /// at indexes 0 to 8. The host routes it to the connection that owns that side, and a client
    /// sends it to the host.
    /// </summary>
    public void SendCandy(object candy_info)
    {
        string info_string = new List(new object[]
       {
            "1",
            RuntimeServices.GetSlice(candy_info, string.Empty, new object[]
           {
                "direction"
            }),
            RuntimeServices.GetSlice(candy_info, string.Empty, new object[]
           {
                "candy_info"
            })
        }).Join("#");
        string[] data = info_string.Split(new char[]
        {
            '#'
        });
        // Indexes 6 and 7 exist only if the candy_info text supplies enough '#' fields.
        Vector2 swipe_vector = new Vector2(Convert.ToSingle(data[6]), Convert.ToSingle(data[7]));
        // Side 3 is compared here so that its swipe is left unrotated.
        bool is_bottom = RuntimeServices.EqualityOperator(RuntimeServices.GetSlice(candy_info, string.Empty, new object[]
       {
            "side"
        }), 3);
        if (!is_bottom)
        {
            AdjustAngle(swipe_vector);
        }

        if (Network.isServer)
        {
            NetworkPlayer target_player = Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, RuntimeServices.UnboxInt32(side_to_conn[RuntimeServices.GetSlice(candy_info, string.Empty, new object[]
           {
                "side"
            })]))];
            this.networkView.RPC("SpawnCandy", target_player, new object[]
           {
                info_string
            });
        }
        else
        {
            if (Network.isClient)
            {
                this.networkView.RPC("SpawnCandy", RPCMode.Server, new object[]
               {
                    info_string
                });
            }

        }

    }

    /// <summary>
    /// Spawns candies from a '#'-separated message. A message holding only a count, as sent from
    /// StartGame and the debug key, spawns that many random candies scattered around the center
    /// with no throw. A full message spawns one candy of the given prefab and color at its side's
    /// entry point, thrown along the carried swipe.
    /// </summary>
    [RPC]
    public void SpawnCandy(string info_string, NetworkMessageInfo info)
    {
        string[] parts = info_string.Split(new char[]
       {
            '#'
        });
        int count = int.Parse(parts[0]);
        string side = default(string);
        string prefab = default(string);
        Color candy_color = default(Color);
        Vector2 swipe_vector = default(Vector2);
        if (parts.Length > 1)
        {
            // The host reads the numeric side at index 8 and names it: 0 right, 1 center, 2 left,
            // 3 bottom. Any other value leaves side null, which falls through to the random
            // placement near the center.
            if (Network.isServer)
            {
                int side_num = int.Parse(parts[8]);
                if (side_num == 0)
                {
                    side = "right";
                }
                else if (side_num == 1)
                {
                    side = "center";
                }
                else if (side_num == 2)
                {
                    side = "left";
                }
                else if (side_num == 3)
                {
                    side = "bottom";
                }

            }
            else
            {
                // Clients use the side name carried at index 1.
                side = parts[1];
            }

            prefab = parts[2];
            // Color channels are parsed as integers, so each one arrives as a whole number.
            candy_color = new Color(int.Parse(parts[3]), int.Parse(parts[4]), int.Parse(parts[5]));
            if (Network.isClient)
            {
                // Only clients rotate the incoming swipe; on the host swipe_vector stays zero.
                swipe_vector = AdjustAngle(new Vector2(Convert.ToSingle(parts[6]), Convert.ToSingle(parts[7])));
            }

        }

        while (count > 0)
        {
            // Random candies pick a fresh prefab and color on each pass of the loop.
            if (parts.Length == 1)
            {
                side = string.Empty;
                object chosen_prefab = choice(candy_prefabs);
                if (!(chosen_prefab is string))
                {
                    chosen_prefab = RuntimeServices.Coerce(chosen_prefab, typeof(string));
                }

                prefab = (string)chosen_prefab;
                candy_color = (Color)choice(candy_colors);
                swipe_vector = Vector2.zero;
            }

            Vector3 pos;
            // Entry points differ between host and client: left and right use z 3.5 on a client
            // but 0 on the host. Every side uses a random height from 0.5 to 1.9, the integer
            // Random.Range(5, 20) divided by 10.
            if (side == "left")
            {
                if (Network.isClient)
                {
                    pos = new Vector3(-5.4f, Random.Range(5, 20)/10.0f, 3.5f);
                }
                else
                {
                    pos = new Vector3(-5.3f, Random.Range(5, 20)/10.0f, 0);
                }

            }
            else
            {
                if (side == "right")
                {
                    if (Network.isClient)
                    {
                        pos = new Vector3(5.3f, Random.Range(5, 20)/10.0f, 3.5f);
                    }
                    else
                    {
                        pos = new Vector3(5.3f, Random.Range(5, 20)/10.0f, 0);
                    }

                }
                else
                {
                    if (side == "center")
                    {
                        pos = new Vector3(0, Random.Range(5, 20)/10.0f, 3.5f);
                    }
                    else
                    {
                        if (side == "bottom")
                        {
                            pos = new Vector3(0, Random.Range(5, 20)/10.0f, -3.3f);
                        }
                        else
                        {
                            // Random spill: a point within radius 2, with its height squashed to a
                            // third and lifted by 0.5.
                            pos = Random.insideUnitSphere*2;
                            pos = new Vector3(pos.x, 0.5f + pos.y/3, pos.z);
                        }

                    }

                }

            }

            // The prefab name comes from the message, so it must match a resource on the receiving
            // device.
            GameObject candy = (GameObject)UnityEngine.Object.Instantiate(Resources.Load(prefab), pos, Random.rotation);
            candy.SendMessage("SetLook", new List(new object[]
           {
                prefab,
                candy_color
            }));
            Debug.DrawLine(candy.transform.position, swipe_vector, Color.green, 2);
            candy.SendMessage("Throw", swipe_vector);
            count = checked(count - 1);
        }

    }

    /// <summary>
    /// Sets whether side walls block candy, with false turning the affected walls into triggers. On
    /// the host only walls whose side is claimed in side_to_conn follow the flag, and on a client
    /// only the side 1 wall does; all other walls always collide.
    /// </summary>
    public void ToggleWalls(bool collisions)
    {
        GameObject[] walls = GameObject.FindGameObjectsWithTag("wall");
        foreach (GameObject wall_ob in walls)
        {
            playerwall wall = (playerwall)wall_ob.GetComponent("playerwall");
            if ((Network.isServer && side_to_conn.ContainsKey(wall.side)) || (Network.isClient && wall.side == 1))
            {
                wall_ob.collider.isTrigger = !collisions;
            }
            else
            {
                wall_ob.collider.isTrigger = false;
            }

        }

    }

    /// <summary>
    /// Returns the bowl or candy under a screen point, or null when the ray hits something else or
    /// nothing.
    /// </summary>
    public Transform TouchedObject(Vector2 location)
    {
        Ray ray = Camera.main.ScreenPointToRay(location);
        // Moving the origin back by 2 units lets the ray hit objects that sit at or in front of
        // the camera's near plane.
        ray.origin = ray.origin - ray.direction*2;
        RaycastHit hit = new RaycastHit();
        if (Physics.Raycast(ray, out hit) && ((bool)hit.transform.GetComponent("bowl") || (bool)hit.transform.GetComponent("candy")))
        {
            return hit.transform;
        }

        return null;
    }

    /// <summary>
    /// Plays a random miss clip through this object's AudioSource when a touch hits nothing.
    /// </summary>
    public void EmptyTouch(Vector2 location)
    {
        object miss_sound = choice(miss_sounds);
        if (!(miss_sound is AudioClip))
        {
            miss_sound = RuntimeServices.Coerce(miss_sound, typeof(AudioClip));
        }

        audio.clip = (AudioClip)miss_sound;
        this.audio.Play();
        Debug.Log("PARP");
    }

    /// <summary>
    /// Sends Grab, with the screen position, to the touched object through dynamic dispatch.
    /// </summary>
    public void GrabCandy(object candy, object position)
    {
        RuntimeServices.Invoke(candy, "SendMessage", new object[]
       {
            "Grab",
            position
        });
    }

    /// <summary>
    /// Shows the named warning image for half a second from now; the host calls it as an RPC on the
    /// client whose wall a throw is heading for.
    /// </summary>
    [RPC]
    public void AddWarning(string alignment)
    {
        warnings[alignment] = Time.time + 0.5f;
    }

    /// <summary>
    /// State switch the host sends to clients. It makes this device's affected walls solid again,
    /// and on entering game a client removes at once any candies left over from bowl picking, using
    /// DestroyImmediate.
    /// </summary>
    [RPC]
    public void SetGameState(string state)
    {
        game_state = state;
        ToggleWalls(true);
        if (state == "game" && Network.isClient)
        {
            GameObject[] previous_candies = GameObject.FindGameObjectsWithTag("candy");
            foreach (GameObject previous_candy in previous_candies)
            {
                UnityEngine.Object.DestroyImmediate(previous_candy);
            }

        }

    }

    /// <summary>
    /// Reads the host's version and name from the handshake. For a message of the form
    /// prefix##1##Tab, the text between the first and last "##" is "##1", whose Substring(2) is
    /// "1", and the name is "Tab" after the last "##". Messages without the expected word are
    /// ignored.
    /// </summary>
    [RPC]
    public void VersionCheck(string connect_msg)
    {
        if (connect_msg.Contains("CandyBattle"))
        {
            server_version = int.Parse(RuntimeServices.Mid(connect_msg, connect_msg.IndexOf("##"), connect_msg.LastIndexOf("##")).Substring(2));
            server_name = connect_msg.Substring(RuntimeServices.NormalizeStringIndex(connect_msg, checked(connect_msg.LastIndexOf("##") + 2)));
        }

    }

    /// <summary>
    /// Accepted only while picking, and it moves the client on to ready_up.
    /// </summary>
    [RPC]
    public void SetPlayerNumber(int player_num)
    {
        if (Network.isClient && game_state == "pick_bowl")
        {
            player_number = player_num;
            game_state = "ready_up";
        }

    }

    /// <summary>
    /// Host RPC a client sends after tapping during ready_up.
    /// </summary>
    [RPC]
    public void Ready(int player_num)
    {
        if (Network.isServer && RuntimeServices.op_NotMember(player_num, ready_players))
        {
            ready_players.Add(player_num);
        }
        else
        {
            if (ready_players.Count == Network.connections.Length)
            {
                StartGame();
            }

        }

    }

    /// <summary>
    /// Client RPC at round end: counts this device's candies per color index, joins the counts with
    /// '#' after each one, and reports the string to the host. The trailing '#' leaves an empty
    /// last field, which ReportScore skips.
    /// </summary>
    [RPC]
    public void EndGame()
    {
        if (Network.isClient)
        {
            Hash color_scores = new Hash();
            // Every index starts at 0, so a color with no candies still reports a count.
            for (int color = 0; color != candy_colors.Count; color++)
            {
                color_scores[color] = 0;
            }

            GameObject[] candies = GameObject.FindGameObjectsWithTag("candy");
            foreach (GameObject candy_object in candies)
            {
                candy candy_component = candy_object.GetComponent("candy") as candy;
                // A candy's color is looked up by value in candy_colors to get its index.
                color_scores[candy_colors.IndexOf(candy_component.color)] = RuntimeServices.InvokeBinaryOperator("op_Addition", color_scores[candy_colors.IndexOf(candy_component.color)], 1);
            }

            string score_string = string.Empty;
            foreach (object score_index in color_scores.Keys)
            {
                object appended = RuntimeServices.InvokeBinaryOperator("op_Addition", score_string, RuntimeServices.InvokeBinaryOperator("op_Addition", color_scores[score_index], "#"));
                if (!(appended is string))
                {
                    appended = RuntimeServices.Coerce(appended, typeof(string));
                }

                score_string = (string)appended;
            }

            this.networkView.RPC("ReportScore", RPCMode.Server, new object[]
           {
                score_string
            });
        }

    }

    /// <summary>
    /// Host RPC that turns one client's color counts into a score and, once every connection has
    /// reported, tells each client whether it won.
    /// </summary>
    [RPC]
    public void ReportScore(string score_string, NetworkMessageInfo info)
    {
        if (Network.isServer)
        {
            int i;
            int player_num = default(int);
            // The sender is found by matching its IP address against the connection list.
            for (i = 0; i != Network.connections.Length; i += 1)
            {
                NetworkPlayer player = Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, i)];
                if (player.ipAddress == info.sender.ipAddress)
                {
                    player_num = i;
                }

            }

            string[] score_data = score_string.Split(new char[]
           {
                '#'
            });
            Debug.Log(RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition("Got score from player ", player_num), "@"), info.sender.ipAddress), ": "), score_string));
            player_scores[player_num] = 0;
            // Sums count × color value. Example with scores 500, −750 and 100 for the first three
            // colors and counts "2#1#3#": 2 × 500 − 1 × 750 + 3 × 100 = 550.
            for (int color = 0; color != score_data.Length; color += 1)
            {
                if (score_data[RuntimeServices.NormalizeArrayIndex(score_data, color)] != string.Empty)
                {
                    player_scores[player_num] = RuntimeServices.InvokeBinaryOperator("op_Addition", player_scores[player_num], RuntimeServices.InvokeBinaryOperator("op_Multiply", int.Parse(score_data[RuntimeServices.NormalizeArrayIndex(score_data, color)]), candy_scores[color]));
                }

            }

            Debug.Log(RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition("Player ", player_num.ToString()), ": "), player_scores[player_num].ToString()));
            // Sorting the values ascending puts the highest last; every player whose score equals
            // it is sent winner, so a tie yields several winners.
            if (player_scores.Keys.Count == Network.connections.Length)
            {
                List rankings = new List(new PlayerScoreValues(this));
                rankings = (List)rankings.Sort();
                Debug.Log(rankings);
                for (i = 0; i != Network.connections.Length; i += 1)
                {
                    string score_state = "loser";
                    if (RuntimeServices.EqualityOperator(player_scores[i], rankings[checked(rankings.Count - 1)]))
                    {
                        score_state = "winner";
                    }

                    this.networkView.RPC("SetGameState", Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, i)], new object[]
                   {
                        score_state
                    });
                }

            }

        }

    }

    /// <summary>
    /// Body of the multitouch notice; Okay hides it for the rest of the session.
    /// </summary>
    public void multitouch_warning_window(object window_id)
    {
        GUI.Box((Rect)gui_rects["warning_dialog_text"], "This device is not multitouch enabled. Using it as the candy bag might not work very well.");
        if (GUI.Button((Rect)gui_rects["warning_dialog_okay"], "Okay"))
        {
            multitouch_warning = false;
        }

    }

    /// <summary>
    /// Okay forgets the host so the mismatch check stops firing; a connected client is also
    /// disconnected while the dialog shows.
    /// </summary>
    public void version_mismatch_window(object window_id)
    {
        GUI.Box((Rect)gui_rects["warning_dialog_text"], "Found a game of the wrong version! Please make sure everyone's Candy Battle is up to date.");
        if (GUI.Button((Rect)gui_rects["warning_dialog_okay"], "Okay"))
        {
            server_name = string.Empty;
            server_ip = string.Empty;
            server_version = 0;
        }

        if (Network.isClient)
        {
            Network.Disconnect();
        }

    }

    public void join_by_ip_window(object window_id)
    {
        // 15 characters is the length of the longest dotted IPv4 address.
        server_ip = GUI.TextField((Rect)gui_rects["warning_dialog_text"], server_ip, 15);
        if (GUI.Button((Rect)gui_rects["warning_dialog_okay"], "Okay"))
        {
            try
            {
                // Parse throws on text that is not an address, and the dialog then stays open
                // without connecting.
                IPAddress.Parse(server_ip);
            }
            catch (Exception)
            {
                return;
            }

            ConnectToServer();
        }

        if (GUI.Button((Rect)gui_rects["warning_dialog_cancel"], "Cancel"))
        {
            join_by_ip = false;
        }

    }

    /// <summary>
    /// Okay tells every peer, this one included, to disconnect and reset, then clears the error and
    /// returns to the menu.
    /// </summary>
    public void network_error_window(object window_id)
    {
        GUI.Box((Rect)gui_rects["warning_dialog_text"], network_error.ToString());
        if (GUI.Button((Rect)gui_rects["warning_dialog_okay"], "Okay"))
        {
            this.networkView.RPC("DisconnectGame", RPCMode.All, new object[0]);
            network_error = string.Empty;
            network_haserror = false;
            Initialize(false);
        }

    }

    /// <summary>
    /// Returns a random element; Random.Range with ints excludes the length, so the index stays in
    /// range for a non-empty list.
    /// </summary>
    [Boo.Lang.DuckTyped()]
    public object choice(object enumerable)
    {
        return RuntimeServices.GetSlice(enumerable, string.Empty, new object[]
       {
            Random.Range(0, RuntimeServices.Len(enumerable))
        });
    }

    /// <summary>
    /// Angle from straight up, measured counterclockwise from 0 to 360. Vector2.Angle alone gives
    /// only 0 to 180; the cross product's z equals target.x, so any vector pointing right is mapped
    /// to 360 − angle. Example: (−1, 0) gives 90 and (1, 0) gives 270.
    /// </summary>
    public float GetAngle(Vector2 target)
    {
        float angle = Vector2.Angle(target, Vector2.up);
        if (Vector3.Cross(target, Vector2.up).z > 0)
        {
            angle = 360 - angle;
        }

        return angle;
    }

    /// <summary>
    /// Rotates a vector into the upward sector. Traced through RotateVector: (−1, 0) at 90 degrees
    /// turns 90 to about (0, 1); (0, −1) at 180 turns 180 to about (0, 1); (1, 0) at 270 turns −90
    /// to about (0, 1). Vectors within 45 degrees of up pass through unchanged.
    /// </summary>
    public Vector2 AdjustAngle(Vector2 target)
    {
        float angle = GetAngle(target);
        if (angle > 45 && angle <= 135)
        {
            target = RotateVector(target, 90);
            Debug.Log(RuntimeServices.op_Addition(angle.ToString(), ": Going right, adjusting."));
            Debug.DrawLine(Vector3.zero, new Vector3(target.x, 0, target.y), Color.green, 2);
        }
        else
        {
            if (angle > 135 && angle <= 225)
            {
                target = RotateVector(target, 180);
                Debug.Log(RuntimeServices.op_Addition(angle.ToString(), ": Going up, adjusting."));
                Debug.DrawLine(Vector3.zero, new Vector3(target.x, 0, target.y), Color.green, 2);
            }
            else
            {
                if (angle > 225 && angle < 315)
                {
                    target = RotateVector(target, -90);
                    Debug.Log(RuntimeServices.op_Addition(angle.ToString(), ": Going left, adjusting."));
                    Debug.DrawLine(Vector3.zero, new Vector3(target.x, 0, target.y), Color.green, 2);
                }
                else
                {
                    if (angle > 315 || angle <= 45)
                    {
                        Debug.Log(RuntimeServices.op_Addition(angle.ToString(), ": Going down, not adjusting."));
                    }

                }

            }

        }

        return target;
    }

    /// <summary>
    /// On the host, finds which claimed wall a thrown candy is heading for and sends that client an
    /// AddWarning. Nothing is warned during bowl picking.
    /// </summary>
    public void WarnPlayer(Transform candy, Vector2 swipe_vector)
    {
        if (game_state == "pick_bowl")
        {
            return;
        }

        Vector3 screen_swipe_vector = new Vector3(swipe_vector.x, 0, swipe_vector.y);
        // The stored swipe points against the throw, so it is negated here to cast along the
        // throw's path in the XZ plane.
        Ray ray = new Ray(candy.position, screen_swipe_vector*-1);
        Debug.DrawRay(ray.origin, ray.direction, Color.green, 1.5f);
        RaycastHit hit = new RaycastHit();
        string warning_side = default(string);
        if (Physics.Raycast(ray, out hit) && (bool)hit.transform.GetComponent("playerwall"))
        {
            playerwall wall = (playerwall)hit.transform.GetComponent("playerwall");
            if (!(Network.isServer))
            {
                float angle = GetAngle(screen_swipe_vector);
                if (0 < angle && angle < 60)
                {
                    warning_side = "left";
                }
                else if (60 <= angle && angle < 120)
                {
                    warning_side = "center";
                }
                else if (120 <= angle && angle < 180)
                {
                    warning_side = "right";
                }

            }
            else
            {
                // On the host the sent alignment is always center.
                warning_side = "center";
            }

            if (Network.isServer && side_to_conn.ContainsKey(wall.side))
            {
                this.networkView.RPC("AddWarning", Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, RuntimeServices.UnboxInt32(side_to_conn[wall.side]))], new object[]
               {
                    warning_side
                });
            }

        }

    }

    /// <summary>
    /// Turns a dotted address into a short code: each octet becomes two uppercase hex digits, then
    /// the digits are swapped for letters from hex_replace. Example: octet 192 becomes "C0" and
    /// then "CO".
    /// </summary>
    public string IPToHex(string ip_address)
    {
        string hex_ip = string.Empty;
        string[] octets = ip_address.Split(new char[]
       {
            '.'
        });
        string octet;
        foreach (string current in octets)
        {
            // "X2" pads single-digit values, so every octet takes exactly two characters.
            octet = int.Parse(current).ToString("X2");
            hex_ip = RuntimeServices.op_Addition(hex_ip, octet);
        }

        foreach (object hex_letter in hex_replace.Keys)
        {
            object replaced = RuntimeServices.Invoke(hex_ip, "Replace", new object[]
           {
                hex_letter,
                hex_replace[hex_letter]
            });
            if (!(replaced is string))
            {
                replaced = RuntimeServices.Coerce(replaced, typeof(string));
            }

            hex_ip = (string)replaced;
        }

        return hex_ip;
    }

    /// <summary>
    /// Reverses IPToHex: the letters go back to digits, HexOctets yields the pieces, and each piece
    /// is parsed as hex and the decimal values are joined with dots.
    /// </summary>
    public string HexToIP(string ip_hex)
    {
        HexToIPClosure closure = new HexToIPClosure();
        closure.ip_hex = ip_hex;
        foreach (object hex_letter in hex_replace.Keys)
        {
            object replaced = RuntimeServices.Invoke(closure.ip_hex, "Replace", new object[]
           {
                hex_replace[hex_letter],
                hex_letter
            });
            if (!(replaced is string))
            {
                replaced = RuntimeServices.Coerce(replaced, typeof(string));
            }

            closure.ip_hex = (string)replaced;
        }

        List ip_octets = new List();
        foreach (object hex_octet in new List(new HexOctets(closure)))
        {
            object octet = hex_octet;
            if (!(octet is string))
            {
                octet = RuntimeServices.Coerce(octet, typeof(string));
            }

            ip_octets.Add(int.Parse((string)octet, NumberStyles.AllowHexSpecifier).ToString());
        }

        return ip_octets.Join(".");
    }

    /// <summary>
    /// Rotates clockwise by angle degrees. Example: (0, 1) rotated by 90 gives (1, 0).
    /// </summary>
    public Vector2 RotateVector(Vector2 vec, int angle)
    {
        float sin = Mathf.Sin(angle*Mathf.Deg2Rad);
        float cos = Mathf.Cos(angle*Mathf.Deg2Rad);
        return new Vector2(cos*vec.x + sin*vec.y, cos*vec.y - sin*vec.x);
    }

    /// <summary>
    /// Looks up the NetworkPlayer that holds a side; the side must already be in side_to_conn.
    /// </summary>
    public NetworkPlayer GetPlayerBySide(int side)
    {
        return Network.connections[RuntimeServices.NormalizeArrayIndex(Network.connections, RuntimeServices.UnboxInt32(side_to_conn[side]))];
    }

    /// <summary>
    /// Hosts on server_port; on success the menu moves to game_prep, otherwise the error dialog
    /// opens.
    /// </summary>
    public void StartGameServer()
    {
        NetworkConnectionError error = Network.InitializeServer(10, server_port, false);
        if (error == NetworkConnectionError.NoError)
        {
            // Connections are capped at 4 right after the server starts, one per side.
            Network.maxConnections = 4;
            game_state = "game_prep";
        }
        else
        {
            network_haserror = true;
            network_error = RuntimeServices.op_Addition("Failed to start server: ", error.ToString());
        }

    }

    /// <summary>
    /// Connect returning NoError only means the attempt began; a later failure arrives through
    /// OnFailedToConnect.
    /// </summary>
    public void ConnectToServer()
    {
        NetworkConnectionError error = Network.Connect(server_ip, server_port);
        if (error == NetworkConnectionError.NoError)
        {
            game_state = "game_prep";
        }
        else
        {
            network_haserror = true;
            network_error = RuntimeServices.op_Addition("Failed to connect to server: ", error.ToString());
            server_ip = string.Empty;
        }

    }

    /// <summary>
    /// Leaves the session and returns to the menu; it is sent to the other peers when a player
    /// drops mid-game, and to all peers from the error dialog.
    /// </summary>
    [RPC]
    public void DisconnectGame()
    {
        Network.Disconnect();
        Initialize(false);
    }

    public void OnFailedToConnect(NetworkConnectionError error)
    {
        network_haserror = true;
        network_error = RuntimeServices.op_Addition("Failed to connect to server: ", error.ToString());
        server_ip = string.Empty;
    }

    /// <summary>
    /// A client that loses the host unexpectedly gets the error dialog; a requested disconnect, or
    /// the host's own shutdown, is only logged.
    /// </summary>
    public void OnDisconnectedFromServer(NetworkDisconnection info)
    {
        if (Network.isServer)
        {
            Debug.Log("Server shut down.");
        }
        else
        {
            if (info == NetworkDisconnection.LostConnection)
            {
                network_haserror = true;
                network_error = "Lost connection to server.";
            }
            else
            {
                Debug.Log("Disconnected successfully.");
            }

        }

    }

    /// <summary>
    /// Stores the address after a successful join so the join button can prefill it next time.
    /// </summary>
    public void OnConnectedToServer()
    {
        if (Network.isClient)
        {
            PlayerPrefs.SetString("last_server", server_ip);
            PlayerPrefs.Save();
        }

    }

    /// <summary>
    /// Only a drop during game is treated as fatal: the host shows an error and sends everyone else
    /// back to the menu.
    /// </summary>
    public void OnPlayerDisconnected(NetworkPlayer player)
    {
        if (Network.isServer && game_state == "game")
        {
            network_haserror = true;
            network_error = RuntimeServices.op_Addition("Lost connection to ", player.ipAddress);
            this.networkView.RPC("DisconnectGame", RPCMode.Others, new object[0]);
        }

    }

    /// <summary>
    /// Sends the handshake to each new client for its version check.
    /// </summary>
    public void OnPlayerConnected(NetworkPlayer player)
    {
        this.networkView.RPC("VersionCheck", player, new object[]
       {
            server_message
        });
        Debug.Log(RuntimeServices.op_Addition("Player connected from ", player.ipAddress.ToString()));
    }

    /// <summary>
    /// Holds the string HexToIP rewrites, so HexOctets can read its final value.
    /// </summary>
    [Serializable]
    internal class HexToIPClosure
    {
        internal string ip_hex;
    }

    /// <summary>
    /// Yields the keys of warning_imgs one by one for Initialize.
    /// </summary>
    [Serializable]
    internal sealed class WarningImageNames : GenericGenerator<object>
    {
        internal MainController controller;

        public WarningImageNames(MainController controller)
        {
            this.controller = controller;
        }

        public override System.Collections.Generic.IEnumerator<object> GetEnumerator()
        {
            return new Enumerator(controller);
        }

        [Serializable]
        internal class Enumerator : System.Collections.Generic.IEnumerator<object>, IDisposable, ICloneable
        {
            internal MainController controller;

            protected IEnumerator keys;

            protected object current;

            public Enumerator(MainController controller)
            {
                this.controller = controller;
                Reset();
            }

            /// <summary>
            /// Starts over from the current key set, so keys added since are included.
            /// </summary>
            public virtual void Reset()
            {
                keys = controller.warning_imgs.Keys.GetEnumerator();
            }

            public virtual object Current
            {
                [DuckTyped]
                get { return current; }
            }

            public virtual bool MoveNext()
            {
                if (keys.MoveNext())
                {
                    current = keys.Current;
                    return true;
                }

                return false;
            }

            [DuckTyped]
            public virtual object Clone()
            {
                return MemberwiseClone();
            }

            public virtual void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// Yields the values of player_scores so ReportScore can sort them.
    /// </summary>
    [Serializable]
    internal sealed class PlayerScoreValues : GenericGenerator<object>
    {
        internal MainController controller;

        public PlayerScoreValues(MainController controller)
        {
            this.controller = controller;
        }

        public override System.Collections.Generic.IEnumerator<object> GetEnumerator()
        {
            return new Enumerator(controller);
        }

        [Serializable]
        internal class Enumerator : System.Collections.Generic.IEnumerator<object>, IDisposable, ICloneable
        {
            internal MainController controller;

            protected IEnumerator scores;

            protected object current;

            public Enumerator(MainController controller)
            {
                this.controller = controller;
                Reset();
            }

            public virtual void Reset()
            {
                scores = controller.player_scores.Values.GetEnumerator();
            }

            public virtual object Current
            {
                [DuckTyped]
                get { return current; }
            }

            public virtual bool MoveNext()
            {
                if (scores.MoveNext())
                {
                    current = scores.Current;
                    return true;
                }

                return false;
            }

            [DuckTyped]
            public virtual object Clone()
            {
                return MemberwiseClone();
            }

            public virtual void Dispose()
            {
            }
        }
    }

    [Serializable]
    internal sealed partial class HexOctets : GenericGenerator<string>
    {
        /// <summary>
        /// Shared with HexToIP, which finishes its replacements before the enumeration starts.
        /// </summary>
        internal HexToIPClosure closure;

        public HexOctets(HexToIPClosure closure)
        {
            this.closure = closure;
        }

        public override System.Collections.Generic.IEnumerator<string> GetEnumerator()
        {
            return new Enumerator(closure);
        }
    }
}

/*
 * Runs a small UI game on a canvas. Rows of three enemies fall from a fixed spawn line, and the
 * player square is dragged around. Touching a red enemy grows the player and touching a green one
 * shrinks it. At size ILIMIT or more the player fires rising bullets that destroy enemies, and
 * leaving the IMIN–IMAX range ends the round. Enemies and bullets move between an active list and
 * a pool list, and they are never destroyed. Start must run first to find the scene children, and
 * the start button then calls onStart, which resets state and starts the per-second timer
 * coroutine.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class Main : MonoBehaviour
    , IBeginDragHandler
    , IDragHandler
    , IEndDragHandler {
    // 屏幕大小
    private const int HEIGHT = 540;
    /// <summary>
    /// Half-extents of the play area: positions are clamped to ±WIDTH horizontally and ±HEIGHT
    /// vertically around the holder's origin.
    /// </summary>
    private const int WIDTH = 360;
    /// <summary>
    /// Number of horizontal enemy slots; each wave fills three distinct slots out of these.
    /// </summary>
    private const int ICOUNT = 6;
    // 进入时间间隔
    private const float ITIME = 2.8f;
    /// <summary>
    /// Base bullet interval; Update shortens it by the natural log of how far the size is past
    /// ILIMIT.
    /// </summary>
    private const float IBULLETTIME = ITIME;
    // 左右两元素距离
    private const int DX = 5;
    // 初始子弹宽度
    private const int IBULLETWIDTH = 10;
    // 大小上下限
    private const int IMAX = 28;
    /// <summary>
    /// Leaving the range IMIN..IMAX ends the round: below IMIN loses, above IMAX wins (see
    /// onGrowUp).
    /// </summary>
    private const int IMIN = 3;
    // 子弹出现时大小
    private const int ILIMIT = 18;
    // 据中心点距离，可视范围
    private float iW, iH;
    // 元素之间距离
    private float _dx;
    // 敌人初始位置
    private float _px, _py;
    // 玩家初始位置
    private float _iPx, _iPy;
    // 总移动距离
    private float _iMoveDis;
    // 子弹
    private float _iBulletDx;
    // 进入时间
    private int _iTime;
    // 大小
    private int _iSize = 10;

    // 上次拖拽位置
    private Vector2 _vPre;

    // 开始拖拽
    private bool _bBeginDrag;
    // 是否运动中
    private bool _bMove;
    // 是否结束
    private bool _bOver;

    // 子弹是否已出现
    private bool _bBullet;


    // 移动物体
    private Transform _player;
    // 敌人
    private Transform _enemy;
    // 提示
    private Transform tips;
    // 追踪子弹
    private Transform _bullet;

    /// <summary>
    /// Children 0 and 1 of "top", found in initParas; they must exist before initShow or onReset
    /// touch them.
    /// </summary>
    private Text labTime;
    private Text labSize;

    // 计时
    private Coroutine coPlayTime;

    // 敌人集合
    private List<Transform> lEnemy = new List<Transform>();
    // 暂存敌人
    private List<Transform> lTemp = new List<Transform>();
    // 子弹
    private List<Transform> lBullet = new List<Transform>();
    // 子弹暂存
    private List<Transform> lTempBullet = new List<Transform>();

    // Use this for initialization
    void Start() {
        // Order matters: initShow writes to labels and hides objects that initParas looks up.
        initParas();
        initEvent();
        initShow();
    }

    // Update is called once per frame
    void Update() {

        // The Android back key quits; it is checked before the pause test so it works while paused
        // or after game over.
        if (Application.platform == RuntimePlatform.Android && Input.GetKeyDown(KeyCode.Escape)) {
            Application.Quit();
        }
        // Nothing moves, spawns or collides while paused (_bMove false) or after a win or loss.
        if (_bMove && !_bOver) {
            float ifDis = Time.deltaTime;
            _iMoveDis += ifDis;

            for (int i = 0, maxI = lEnemy.Count; i < maxI; i++) {
                // Walks the list backwards because onDelItem removes the current element, which
                // leaves the lower indices valid.
                int indexI = maxI - 1 - i;
                Transform item = lEnemy[indexI];
                // Enemies fall at 100 local units per second and are pooled once they are 2*HEIGHT
                // below the spawn line.
                item.Translate(0, -100 * ifDis, 0);
                // 超出边界就回收
                if (item.localPosition.y <= _py - HEIGHT * 2) {
                    onDelItem(item);
                }
            }

            // A new wave of three spawns every ITIME seconds of unpaused time, because _iMoveDis
            // only grows inside this branch.
            if (_iMoveDis > ITIME) {
                onProduceEnemy();
                _iMoveDis = 0;
            }

            if (_bBullet) {
                _iBulletDx += ifDis;
                for (int i = 0, maxI = lBullet.Count; i < maxI; i++) {
                    int indexI = maxI - 1 - i;
                    Transform item = lBullet[indexI];
                    // Bullets rise at 200 units per second and are pooled 2*HEIGHT above the enemy
                    // spawn line.
                    item.Translate(0, 200 * ifDis, 0);
                    // 超出边界就回收
                    if (item.localPosition.y >= _py + HEIGHT * 2) {
                        onDelItemBullet(item);
                    }
                }

                // _iSize >= ILIMIT whenever _bBullet is set, so the log argument is at least 1:
                // size 18 gives 2.8 s, and size 20 gives 2.8 - ln 3 ≈ 1.70 s.
                if (_iBulletDx > (IBULLETTIME - Mathf.Log(_iSize - ILIMIT + 1))) {
                    _iBulletDx = 0;
                    onProduceBullet();
                }
            }

            // 碰撞检测
            onCollision();
        }
    }

    #region initing
    private void initParas() {
        Transform top = transform.Find("top");
        labTime = top.GetChild(0).GetComponent<Text>();
        labSize = top.GetChild(1).GetComponent<Text>();

        tips = transform.Find("tips");

        _enemy = transform.Find("goEnemy/enemy");
        _player = transform.Find("player");
        _bullet = transform.Find("goBullet/bullet");

        // iW and iH are half the player's starting rect size, and they are used for enemy slot
        // spacing and the drag margin.
        Rect rt = _player.GetComponent<RectTransform>().rect;
        iW = rt.width / 2f;
        iH = rt.height / 2f;
        // The scene templates also start in the pools, so the first enemy and bullet spawned reuse
        // them.
        lTemp.Add(_enemy);
        lTempBullet.Add(_bullet);

        // 可移动的距离 / 间隔
        _dx = (WIDTH * 2 - ICOUNT * 2 * iW) / DX;

        // 记录初始点
        Vector3 v = _enemy.localPosition;
        _px = v.x;
        _py = v.y;

        Vector3 vP = _player.localPosition;
        _iPx = vP.x;
        _iPy = vP.y;
    }

    private void initEvent() {
        Transform down = transform.Find("down");
        // Button children 0, 1 and 2 of "down" are bound in this order, so the hierarchy order
        // decides which button does what.
        UnityEngine.Events.UnityAction[] acs = {
            onStart,
            onStop,
            onTemp
        };
        for (int i = 0; i < acs.Length; i++) {
            down.GetChild(i).GetComponent<Button>().onClick.AddListener(acs[i]);
        }
    }

    private void initShow() {
        showSize(_iSize);
        labTime.text = "00:00";
        // 所有初始隐藏
        tips.gameObject.SetActive(false);
        _bullet.gameObject.SetActive(false);
        _enemy.gameObject.SetActive(false);
        _player.gameObject.SetActive(false);
    }

    #endregion

    public void OnBeginDrag(PointerEventData data) {
        if (_bBeginDrag || !_bMove || _bOver) {
            return;
        }
        // Stores the player position when the drag starts; OnDrag adds the total pointer travel
        // since the press to it.
        _bBeginDrag = true;
        // 开始移动
        _vPre = _player.localPosition;

    }
    public void OnDrag(PointerEventData data) {
        if (!_bMove || _bOver) {
            return;
        }
        Vector2 begin = data.pressPosition;
        Vector2 cur = data.position;
        float vx = _vPre.x + cur.x - begin.x;
        float vy = _vPre.y + cur.y - begin.y;

        // Integer arithmetic: size 10 gives a margin of iW, and size 11 adds 10*1/2 = 5.
        float halfDis = iW + IBULLETWIDTH * (_iSize - IBULLETWIDTH) / 2;
        // Clamps so that the margin stays inside the ±WIDTH/±HEIGHT area on every side.
        if (vx > WIDTH - halfDis) {
            vx = WIDTH - halfDis;
        }
        if (vx < -WIDTH + halfDis) {
            vx = -WIDTH + halfDis;
        }
        if (vy > HEIGHT - halfDis) {
            vy = HEIGHT - halfDis;
        }
        if (vy < -HEIGHT + halfDis) {
            vy = -HEIGHT + halfDis;
        }
        _player.localPosition = new Vector2(vx, vy);
    }

    public void OnEndDrag(PointerEventData data) {
        _bBeginDrag = false;
        if (!_bMove || _bOver) {
            return;
        }
    }


    #region Events
    private void onReset() {
        _iMoveDis = 0;
        _iTime = 0;
        // 恢复初始大小
        _iSize = 10;
        // Resetting also unpauses, so a round can be restarted from pause or after a win or loss.
        _bMove = true;
        _bOver = false;
        // 子弹未出现
        _bBullet = false;
        labTime.text = "00:00";
        showSize(_iSize);

        // 回收敌人
        if (lEnemy.Count > 0) {
            // Moves every active enemy back to the pool, going backwards so that removal does not
            // shift the unvisited items.
            for (int i = 0, maxI = lEnemy.Count; i < maxI; i++) {
                int indexI = maxI - i - 1;
                Transform item = lEnemy[indexI];
                item.gameObject.SetActive(false);
                lTemp.Add(item);
                lEnemy.Remove(item);
            }
        }

        // 回收子弹
        if (lBullet.Count > 0) {
            for (int i = 0, maxI = lBullet.Count; i < maxI; i++) {
                int indexI = maxI - i - 1;
                Transform item = lBullet[indexI];
                item.gameObject.SetActive(false);
                lTempBullet.Add(item);
                lBullet.Remove(item);
            }
        }

        _player.gameObject.SetActive(true);

        // 只回到原点
        _player.localPosition = new Vector2(_iPx, _iPy);
        // The player is IBULLETWIDTH * size pixels square: 100×100 at the starting size of 10.
        _player.GetComponent<RectTransform>().sizeDelta = new Vector2(IBULLETWIDTH * _iSize, IBULLETWIDTH * _iSize);
    }

    // 进入玩法
    private void onStart() {
        onReset();
        onProduceEnemy();

        // Stops the previous timer so that a restart never has two coroutines counting.
        if(coPlayTime != null) {
            StopCoroutine(coPlayTime);
        }
        coPlayTime = StartCoroutine(playTime());
    }

    private void onStop() {
        if (_bOver) {
            return;
        }

        // Toggles pause; resuming starts a new timer but keeps _iTime, so the clock continues from
        // where it stopped.
        _bMove = !_bMove;

        string str = _bMove ? "go on" : "stop";
        showTips(str);
        if (!_bMove) {
            if(coPlayTime != null) {
                StopCoroutine(coPlayTime);
            }
        } else {
            coPlayTime = StartCoroutine(playTime());
        }
    }

    private void onTemp() {
        // Flips the visibility of the "temp" child each time it is pressed.
        GameObject temp = transform.Find("temp").gameObject;
        temp.SetActive(!temp.activeSelf);
    }

    // 生产敌人
    private void onProduceEnemy() {
        Transform holder = _enemy.parent;
        List<int> lTempIndex = new List<int>();
        for (int i = 0; i < ICOUNT; i++) {
            lTempIndex.Add(i);
        }

        // Exactly one of the three enemies in a wave is red: the one whose loop index matches this
        // value.
        int iRedIndex = UnityEngine.Random.Range(0, 3);
        // Takes pool items from index 2 down so that removals keep the lower indices valid;
        // missing slots are filled by cloning the template. With a pool of two, i = 2 clones, and
        // i = 1 and i = 0 reuse.
        for (int i = 2, maxI = lTemp.Count; i >= 0; i--) {
            Transform temp;
            if (i >= maxI) {
                temp = Instantiate(_enemy);
                temp.SetParent(holder);
                temp.localScale = Vector3.one;
            } else {
                temp = lTemp[i];
                lTemp.Remove(temp);
            }
            lEnemy.Add(temp);
            temp.gameObject.SetActive(true);

            // Draws a slot without replacement, so no two enemies of a wave share an x position.
            int tempIndex = UnityEngine.Random.Range(0, lTempIndex.Count);
            float vx = _px + lTempIndex[tempIndex] * (2 * iW + _dx);
            temp.localPosition = new Vector2(vx, _py);
            lTempIndex.RemoveAt(tempIndex);

            if (i == iRedIndex) {
                temp.GetComponent<Image>().color = Color.red;
            } else {
                temp.GetComponent<Image>().color = Color.green;
            }
        }
    }

    private void onProduceBullet() {
        Transform holder = _bullet.parent;
        Transform temp;
        if (lTempBullet.Count == 0) {
            temp = Instantiate(_bullet);
            temp.SetParent(holder);
            temp.localScale = Vector3.one;
        } else {
            temp = lTempBullet[0];
            lTempBullet.Remove(temp);
        }
        temp.gameObject.SetActive(true);
        lBullet.Add(temp);

        // Bullet height grows with the player: size 18 gives a 10×90 bullet.
        temp.GetComponent<RectTransform>().sizeDelta = new Vector2(IBULLETWIDTH, DX * _iSize);

        Vector3 _pos = _player.localPosition;
        // Places the bullet just above the player using the starting half-height iH plus DX and
        // half the bullet height; at size 18 that is iH + 5 + 45 above center.
        float v = _pos.y + iH + DX + DX * _iSize / 2;
        temp.localPosition = new Vector2(_pos.x, v);
    }

    #endregion

    #region 碰撞逻辑
    private void onCollision() {
        Vector3 vPPos = _player.localPosition;
        // 玩家和敌人碰撞范围
        int iDis = 50 + IBULLETWIDTH * _iSize / 2;
        // 子弹和敌人横向碰撞范围
        int iBDis = 50 + DX / 2;
        // 子弹和敌人纵向碰撞范围
        int iBPDis = 50 + DX * _iSize / 2;
        for (int i = 0, maxI = lEnemy.Count; i < maxI; i++) {
            int indexI = maxI - i - 1;
            Transform itemE = lEnemy[indexI];
            Vector3 _pos = itemE.localPosition;
            // 和玩家碰撞范围
            if ((Mathf.Abs(vPPos.x - _pos.x) < iDis) && (Mathf.Abs(vPPos.y - _pos.y) < iDis)) {
                // Red grows the player by one and any other color shrinks it; the enemy is then
                // pooled and skips the bullet test.
                if (itemE.GetComponent<Image>().color == Color.red) {
                    onGrowUp(1);
                } else {
                    onGrowUp(-1);
                }

                // 删除敌人
                onDelItem(itemE);
                continue;
            }

            // 和子弹碰撞范围
            for (int j = 0, maxJ = lBullet.Count; j < maxJ; j++) {
                int indexJ = maxJ - j - 1;
                Transform itemB = lBullet[indexJ];
                Vector3 _pos2 = itemB.localPosition;
                if ((Mathf.Abs(_pos2.x - _pos.x) < iBDis) && (Mathf.Abs(_pos2.y - _pos.y) < iBPDis)) {
                    onDelItem(itemE);
                    onDelItemBullet(itemB);
                    // One bullet kills at most one enemy per frame, and the break leaves the
                    // bullet loop because this enemy is gone.
                    break;
                }
            }
        }
    }

    private void onGrowUp(int iGrow) {
        _iSize += iGrow;
        // 出现子弹
        if (_iSize >= ILIMIT) {
            // Crossing into bullet range fires one bullet at once, and the timed ones follow;
            // dropping below ILIMIT stops new bullets.
            if (!_bBullet) {
                onProduceBullet();
            }
            _bBullet = true;
        } else {
            _bBullet = false;
        }
        bool bOver = false;
        if (_iSize < IMIN) {
            showTips("lose");
            bOver = true;
        } else if (_iSize > IMAX) {
            showTips("win");
            bOver = true;
        }

        // On win or loss the timer stops and the method returns early, so the size label and
        // player size keep their previous values.
        if (bOver) {
            _bOver = true;
            if(coPlayTime != null) {
                StopCoroutine(coPlayTime);
            }
            return;
        }

        int iDis = IBULLETWIDTH * _iSize;
        showSize(_iSize);
        _player.GetComponent<RectTransform>().sizeDelta = new Vector2(iDis, iDis);
    }

    private void onDelItem(Transform item) {
        item.gameObject.SetActive(false);
        lTemp.Add(item);
        lEnemy.Remove(item);
    }

    private void onDelItemBullet(Transform item) {
        item.gameObject.SetActive(false);
        lTempBullet.Add(item);
        lBullet.Remove(item);
    }
    #endregion

    #region 文字显示
    /// <summary>
    /// Shows the current count and then increments it once per second. After 3600 increments it
    /// schedules onStart by name two seconds later and ends.
    /// </summary>
    IEnumerator playTime() {
        while (true) {
            labTime.text = getStrTime(_iTime);
            _iTime++;
            if (_iTime > 3600) {
                Invoke("onStart", 2f);
                yield break;
            }
            yield return new WaitForSeconds(1);
        }
    }

    /// <summary>
    /// 得到00:00类型的时间
    /// </summary>
    private string getStrTime(int iTime) {
        string str = string.Empty;
        // Splits the seconds into minutes and seconds, each zero-padded to two digits: 125 gives
        // "02:05".
        int[] ls = { iTime / 60, iTime % 60 };

        for (int i = 0; i < ls.Length; i++) {
            int item = ls[i];
            if (item < 10) {
                str += "0" + item.ToString();
            } else {
                str += item.ToString();
            }

            if (i == 0) {
                str += ":";
            }
        }
        return str;
    }
    private void showSize(int iSize) {
        labSize.text = iSize.ToString();
    }

    IEnumerator playTips() {
        tips.gameObject.SetActive(true);
        yield return new WaitForSeconds(1);
        tips.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sets the text of the first child of tips and shows the panel for one second; each call
    /// starts its own hide timer.
    /// </summary>
    private void showTips(string str) {
        tips.GetChild(0).GetComponent<Text>().text = str;
        StartCoroutine(playTips());
    }
    #endregion
}

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

//Class to lazily cycle one of the images in the educators page of the tutorial. Every two seconds the image on this object
//is set to the next sprite in the list and the text box is set to the next text in the list
public class ChangePictures : MonoBehaviour
{
    public List<Sprite> sprites;

    public TextMeshProUGUI textBox;
    public List<string> textinBoxes;
    private int index;
    private int textIndex;
    private float time;
    private float timeStep;

    // Reset the index and initialize the time
    void Awake()
    {
        index = 0;
        time = Time.time;
        timeStep = 2.0f;
    }

    //when the time elapsed is greater than the 2 second time step, set the time to the current time, increment the indices, and show the next sprite and text
    void Update()
    {

        if (Time.time > time + timeStep)
        {
            time = Time.time;

            index++;
            textIndex++;

            //wrap around back to the first entry if the index would go out of bounds
            if (index == sprites.Count)
            {
                index = 0;
            }

            if (textIndex == textinBoxes.Count)
            {
                textIndex = 0;
            }
            gameObject.GetComponent<Image>().sprite = sprites[index];
            textBox.text = textinBoxes[textIndex];
        }
    }
}

//A class that lets you toggle sprites being shown
public class ChangeSprite : MonoBehaviour
{
    private SpriteRenderer _rend;
    /// <summary>
    /// List of sprites we can display.
    /// If there's just one, just set the sprite property.
    /// Otherwise, call CrossFade to start
    /// </summary>
    public List<Sprite> Sprites;

    public float Interval = 2.0f;

    /// <summary>
    /// Sprite renderer used to display
    /// </summary>
    public SpriteRenderer Renderer
    {
        get
        {
            if (!_rend)
            {
                _rend = GetComponentInChildren<SpriteRenderer>(true);
            }
            return _rend;
        }
    }

    /// <summary>
    /// Sets our sprite list. If there's more than one sprite, start the coroutine
    /// </summary>
    /// <param name="sprites"></param>
    public void SetSprites(params Sprite[] sprites)
    {
        SetSprites(new List<Sprite>(sprites));
    }

    public void SetSprites(List<Sprite> sprites, float interval)
    {
        Interval = interval;
        SetSprites(sprites);
    }

    public void SetSprites(List<Sprite> sprites)
    {
        if (!ReferenceEquals(Sprites, sprites))
        {
            Sprites.Clear();
            Renderer.sprite = null;
            Resources.UnloadUnusedAssets();
            Sprites = sprites;
        }
        

        StopAllCoroutines();

        if (Sprites.Count == 0)
        {
            Renderer.enabled = false;
        }
        else if (Sprites.Count == 1)
        {
            Renderer.enabled = true;
            Renderer.sprite = Sprites[0];
        }
        else
        {
            Renderer.enabled = true;
            StartCoroutine(Coroutine());
        }
    }

    public void SetSprite(Sprite sprite)
    {
        if (Sprites.Count == 1 && Sprites[0] == sprite) return;

        Sprites.Clear();
        Resources.UnloadUnusedAssets();
        Sprites.Add(sprite);
        SetSprites(Sprites);
    }

    public void Clear()
    {
        if (Sprites.Count > 0)
        {
            Sprites.Clear();
            Resources.UnloadUnusedAssets();
            SetSprites(Sprites);
        }
    }

    void OnEnable()
    {
        SetSprites(Sprites);
    }

    void OnDisable()
    {
        StopAllCoroutines();
    }

    IEnumerator Coroutine()
    {
        if (Sprites.Count > 1)
        {
            int currentSprite = 0;
            while (enabled)
            {
                Renderer.sprite = Sprites[currentSprite];
                yield return new WaitForSeconds(Interval);
                currentSprite = (currentSprite + 1) % Sprites.Count;
                

            }
        }
    }
}
